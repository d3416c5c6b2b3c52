// Stand-in for the UsbSerialForAndroid.Net package (not served here): the members UsbService
// calls, working on a Linux serial port through System.IO.Ports. The setting COSA_PORT names the
// device path of the CH340; while that path exists it is listed as one device with the CH340 ids.
using Android.Hardware.Usb;
using UsbSerialForAndroid.Net.Drivers;
using UsbSerialForAndroid.Net.Enums;

namespace UsbSerialForAndroid.Net.Enums
{
    public enum StopBits { One = 1 }

    public enum Parity { None = 0 }
}

namespace UsbSerialForAndroid.Net.Helper
{
    public static class UsbManagerHelper
    {
        public static List<UsbDevice> GetAllUsbDevices()
        {
            var port = Environment.GetEnvironmentVariable("COSA_PORT");
            if (string.IsNullOrEmpty(port) || !File.Exists(port))
                return new List<UsbDevice>();
            return new List<UsbDevice>
            {
                new UsbDevice { DeviceId = 1, DeviceName = port, ProductName = "USB Serial", VendorId = 0x1A86, ProductId = 0x7523 }
            };
        }

        public static bool HasPermission(UsbDevice device) => true;

        public static void RequestPermission(UsbDevice device) { }
    }
}

namespace UsbSerialForAndroid.Net.Drivers
{
    public class UsbDriverBase
    {
        private readonly System.IO.Ports.SerialPort port;

        public UsbDriverBase(string portName) => port = new System.IO.Ports.SerialPort(portName);

        public void Open(int baudRate, byte dataBits, StopBits stopBits, Parity parity)
        {
            port.BaudRate = baudRate;
            port.DataBits = dataBits;
            port.StopBits = (System.IO.Ports.StopBits)stopBits;
            port.Parity = (System.IO.Ports.Parity)parity;
            port.Open();
        }

        /// <summary>What has arrived so far, or an empty array; it does not wait.</summary>
        public byte[] Read()
        {
            var buffer = new byte[port.BytesToRead];
            int count = buffer.Length > 0 ? port.Read(buffer, 0, buffer.Length) : 0;
            return buffer[..count];
        }

        public void Write(byte[] buffer) => port.Write(buffer, 0, buffer.Length);

        /// <summary>Closing a port whose device has gone does not throw.</summary>
        public void Close()
        {
            try { port.Close(); }
            catch (Exception) { }
        }

        public bool TestConnection() => port.IsOpen && File.Exists(port.PortName);
    }
}

namespace UsbSerialForAndroid.Net
{
    public static class UsbDriverFactory
    {
        public static void RegisterUsbBroadcastReceiver(bool isShowToast, Action<UsbDevice>? attached, Action<UsbDevice>? detached, Action<Exception>? errorCallback) { }

        public static UsbDriverBase CreateUsbDriver(int deviceId)
            => new UsbDriverBase(Helper.UsbManagerHelper.GetAllUsbDevices().Single(d => d.DeviceId == deviceId).DeviceName);
    }
}
