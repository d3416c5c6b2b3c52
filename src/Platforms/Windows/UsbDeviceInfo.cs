/*
 * Holds the same fields as CoSApp.Services.UsbDeviceInfo in a separate namespace; IUsbService and
 * the Android service use the Services type.
 */
namespace CoSApp.Platforms.Windows
{
	/// <summary>
	/// Windows 플랫폼에서 USB 장치 정보를 담는 클래스.
	/// </summary>
	public class UsbDeviceInfo
	{
		/// <summary>
		/// Plain mutable properties with no validation; the string ones start null.
		/// </summary>
		public int DeviceId { get; set; }
		public int VendorId { get; set; }
		public int ProductId { get; set; }
		public string SerialNumber { get; set; }
		public int DeviceProtocol { get; set; }
		public string DeviceName { get; set; }
		public string ProductName { get; set; }
		public string ManufacturerName { get; set; }
		public int ConfigurationCount { get; set; }
		public int InterfaceCount { get; set; }
		public string Version { get; set; }
	}
}
