/*
 * Serial-device contract; IsConnected is an integer state rather than a bool, and
 * ConnectionValidated reports whether it equals 1.
 */
namespace CoSApp.Services
{

	public interface IUsbService
	{
		int IsConnected { get; }
		string FwVer { get; }
		event Action<int, string>? UsbConnectionChanged;

		List<UsbDeviceInfo> GetUsbDeviceInfos();
		void Open(int deviceId, int baudRate, byte dataBits, byte stopBits, byte parity);
		void Send(byte[] buffer);
		byte[] Receive();
		void Close();
		void StartMonitor();
		bool ConnectionValidated();
		void StopMonitor();

	}

}
