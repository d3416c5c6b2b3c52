/*
 * Device details copied field by field from the USB library by the Android GetUsbDeviceInfos;
 * DeviceId is the value Open expects.
 */
namespace CoSApp.Services
{
	public class UsbDeviceInfo
	{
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
