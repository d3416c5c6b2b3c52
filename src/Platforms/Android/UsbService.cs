/*
 * Talks to CH340 USB-serial boards on Android and tracks whether a recognised firmware answers.
 * StartMonitor runs a background loop that checks once a second for a matching device. When one is
 * present and the state is 0, it opens the first one at 115200 baud, sends help and parses the
 * reply banner. IsConnected (0 none, 1 validated, 2 rejected and port closed) and FwVer are shared
 * with callers. Open, Send, Receive and Close all act on the single usbDriver field, so Open must
 * come first.
 */
using CoSApp.Services;
using System.Text;
using UsbSerialForAndroid.Net;
using UsbSerialForAndroid.Net.Drivers;
using UsbSerialForAndroid.Net.Enums;
using UsbSerialForAndroid.Net.Helper;
using Parity = UsbSerialForAndroid.Net.Enums.Parity;

namespace CoSApp.Platforms.Android
{
	public class UsbService : IUsbService
	{
		private const int CH340_VID = 0x1A86;
		private const int CH340_PID = 0x7523;

		private CancellationTokenSource? _cts;
		private Task? _monitorTask;
		private UsbDriverBase? usbDriver;
		/// <summary>
		/// Written only by the monitor loop and StopMonitor; state 2 persists while the board stays
		/// attached, so it is not probed again.
		/// </summary>
		public int IsConnected { get; private set; } = 0;
		public string FwVer { get; private set; } = "";
		/// <summary>
		/// Raised from the monitor's background task, not the UI thread, with the new state and
		/// FwVer.
		/// </summary>
		public event Action<int, string>? UsbConnectionChanged;

		public UsbService()
		{
			UsbDriverFactory.RegisterUsbBroadcastReceiver(true, null, null, null);
		}

		public List<UsbDeviceInfo> GetUsbDeviceInfos()
		{
			var list = UsbManagerHelper.GetAllUsbDevices().Where(d => d.VendorId == CH340_VID && d.ProductId == CH340_PID).ToList();
			// Returns the attached CH340s only, an empty list when there is none; permission is
			// requested for each of them.
			if (list.Count == 0)
				return new List<UsbDeviceInfo>();

			foreach (var d in list)
				if (!UsbManagerHelper.HasPermission(d))
					UsbManagerHelper.RequestPermission(d);

			return list.Select(item => new UsbDeviceInfo
			{
				DeviceId = item.DeviceId,
				DeviceName = item.DeviceName,
				ProductName = item.ProductName,
				ManufacturerName = item.ManufacturerName,
				VendorId = item.VendorId,
				ProductId = item.ProductId,
				SerialNumber = item.SerialNumber,
				DeviceProtocol = item.DeviceProtocol,
				ConfigurationCount = item.ConfigurationCount,
				InterfaceCount = item.InterfaceCount,
				Version = item.Version
			}).ToList();
		}

		public void Open(int deviceId, int baudRate, byte dataBits, byte stopBits, byte parity)
		{
			// A driver still open from an earlier try is closed before it is replaced.
			usbDriver?.Close();
			usbDriver = UsbDriverFactory.CreateUsbDriver(deviceId);
			// The byte arguments are cast directly to the library's StopBits and Parity enums.
			usbDriver.Open(baudRate, dataBits, (StopBits)stopBits, (Parity)parity);
		}

		/// <summary>
		/// 현재 byte[] 필드를 반환하는 Receive 함수
		/// </summary>
		public byte[] Receive()
		{
			// usbDriver가 null인 경우 예외 처리
			if (usbDriver == null)
				throw new ArgumentNullException(nameof(usbDriver));

			// 읽은 데이터를 byte[]로 반환
			return usbDriver?.Read() ?? Array.Empty<byte>();
		}


		public void Send(byte[] buffer)
		{
			if (usbDriver == null)
				throw new ArgumentNullException(nameof(usbDriver));

			usbDriver.Write(buffer);

		}

		public void Close()
		{
			if (usbDriver == null)
				throw new ArgumentNullException(nameof(usbDriver));

			usbDriver.Close();
		}

		/// <summary>
		/// Any exception from TestConnection counts as disconnected, which ends the probing rounds
		/// on unplug.
		/// </summary>
		public bool IsConnection()
		{
			try
			{
				if (usbDriver == null)
					return false;

				return usbDriver.TestConnection(); // 드라이버 내부 USB 연결 확인
			}
			catch
			{
				return false;
			}
		}

		public bool ConnectionValidated()
		{
			return 1 == IsConnected;
		}

		// ===== 모니터링 루프 =====
		public void StartMonitor()
		{
			// 이미 실행 중이면 무시
			if (_monitorTask != null && !_monitorTask.IsCompleted)
				return;

			_cts = new CancellationTokenSource();
			var token = _cts.Token;

			_monitorTask = Task.Run(async () =>
			{
				int lastState = 0;

				while (!token.IsCancellationRequested)
				{
					try
					{
						var devs = GetUsbDeviceInfos();
						var hasConnection = devs.Any();


						if (hasConnection == true)
						{
							if (IsConnected == 0)
							{
								if (IsConnected != 2)
									Open(devs[0].DeviceId, 115200, 8, 1, 0);

								// The state only leaves 0 on a matching banner, unless the monitor
								// is stopped or the device goes. Each round sends help up to three
								// times, reads 20 ms later, and waits 50 ms between tries.
								while (IsConnected == 0 && !token.IsCancellationRequested && IsConnection())
								{
									int retryCnt = 0;
									while (retryCnt < 3)
									{
										Send(Encoding.UTF8.GetBytes("help\r\n"));
										await Task.Delay(20);
										var data = Receive();

										try
										{
											if (data != null && data.Length > 0)
											{


												// byte[] → string 변환
												string resStr = Encoding.ASCII.GetString(data);
												// Example: "* CoSA - r.1.0 - 1" splits on '-' into
												// "* CoSA ", " r.1.0 " and " 1"; FwVer keeps the
												// spaces, and the third part holds '1', so the state
												// becomes 1. A hyphen inside the version would shift
												// the segments.
												if (resStr.StartsWith("* CoSA - r."))
												{
													var splited = resStr.Split('-', StringSplitOptions.RemoveEmptyEntries);
													if (splited.Length >= 3)
													{
														FwVer = splited[1];

														// '1' is tested before '0', so a segment like "10"
														// yields 1; with neither digit the state stays 0 and
														// retries continue.
														if (splited[2].Contains('1'))
														{
															IsConnected = 1;
															break;
														}
														else
														{
															if (splited[2].Contains('0'))
															{
																// The port is closed before state 2 is set; the
																// monitor will not reopen it until the device
																// disappears.
																Close();
																IsConnected = 2;
																break;
															}
														}
													}

												}
											}
										}
										catch (Exception ex)
										{
											Console.WriteLine("UsbService xerror: " + ex.Message);
											Close();
										}
										retryCnt++;
										await Task.Delay(50);
									}
								}
							}
						}
						else
						{
							// No CH340 listed: a non-zero state is cleared and the port closed, so
							// the next plug-in is probed afresh.
							if (IsConnected != 0)
							{
								Close();
								IsConnected = 0;
								FwVer = "";
							}
						}



						// Fires only when the state differs from the last reported one, which
						// starts at 0 each run.
						if (IsConnected != lastState)
						{
							lastState = IsConnected;
							UsbConnectionChanged?.Invoke(IsConnected, FwVer);
						}
					}
					catch (OperationCanceledException)
					{
						// 정상 종료
					}
					catch (Exception ex)
					{
						Console.WriteLine("UsbService monitor error: " + ex.Message);
					}

					await Task.Delay(1000);
				}
			}, token);
		}

		/// <summary>
		/// Cancels the loop without awaiting it, then closes the driver and clears the state;
		/// nulling _monitorTask lets StartMonitor begin again at once.
		/// </summary>
		public void StopMonitor()
		{
			try
			{
				_cts?.Cancel();
				_cts?.Dispose();
			}
			catch { }

			_cts = null;
			_monitorTask = null;

			// 상태 초기화
			usbDriver?.Close();
			IsConnected = 0;
			FwVer = "";
		}

	}
}
