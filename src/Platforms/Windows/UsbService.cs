/*
 * Windows class with the Android service's method names but no device access: Open only logs its
 * settings, Receive returns an empty array, both checks return false, the rest do nothing.
 */
namespace CoSApp.Platforms.Windows
{
	public class UsbService
	{
		public void Open(int deviceId, int baudRate, byte dataBits, byte stopBits, byte parity)
		{
			Console.WriteLine($"Opening USB device {deviceId} with baud rate {baudRate}, data bits {dataBits}, stop bits {stopBits}, parity {parity}");
		}

		public byte[] Receive()
		{
			return Array.Empty<byte>();
		}

		public void Send(byte[] buffer)
		{
		}

		public void Close()
		{
		}

		public bool IsConnection()
		{
			return false;
		}

		public bool ConnectionValidated()
		{
			return false;
		}
		public void StartMonitor()
		{
		}

		public void StopMonitor()
		{
		}

	}
}
