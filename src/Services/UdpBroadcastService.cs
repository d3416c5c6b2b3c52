using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CoSApp.Services
{
	public class UdpBroadcastService
	{
		public int Port { get; set; } = 5000;
		public IPAddress Address { get; set; } = IPAddress.Broadcast;

		/// <summary>
		/// 문자열 데이터를 브로드캐스트 전송
		/// </summary>
		public async Task SendStringAsync(string msg)
		{
			using var client = new UdpClient();
			client.EnableBroadcast = true;

			var bytes = Encoding.UTF8.GetBytes(msg);

			var endpoint = new IPEndPoint(Address, Port);

			await client.SendAsync(bytes, bytes.Length, endpoint);
		}
	}
}
