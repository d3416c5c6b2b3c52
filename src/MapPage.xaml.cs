/*
 * Drives a page that shows and edits a USB device's curve map. A background loop polls the USB
 * service, decodes each chunk as ASCII, splits it into newline-terminated lines and hands each
 * line to the protocol parser in Envi. When a line yields something other than retOkNone, the view
 * model, picker and plot are updated on the main thread. User actions send text commands such as
 * "set_05=…", "set_04=…", "set_00=…" and "getsys". OnAppearing subscribes to connection changes
 * and starts the loop, and OnDisappearing stops it and sends two reset commands.
 */
namespace CoSApp;

using System.Text;
using CoSAclass;
using CoSApp.Services;

public partial class MapPage : ContentPage
{
    /// <summary>
    /// Written by OnAppearing and OnDisappearing and read by the background loop as its exit
    /// condition.
    /// </summary>
    private bool endLoop;
    private CoSA_protocol Envi = new();
    private Plotting plotGrap = new();
    /// <summary>
    /// Keeps the unterminated tail of received text between chunks, so a line split across two
    /// reads is parsed whole.
    /// </summary>
    private string receivedBuffer = string.Empty;
    private readonly IUsbService _usbService;
    private const int MAX = 1030;
    /// <summary>
    /// Serves as the binding context; Refresh copies its four parameters into Envi.Env.SpLine1..4.
    /// </summary>
    private MapViewModel LocalParam = new();

    public MapPage(IUsbService usbService)
    {
        InitializeComponent();

        BindingContext = LocalParam;

        _usbService = usbService;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        _usbService.UsbConnectionChanged += OnUsbConnectionChanged;

        endLoop = false;
        // Background polling loop: it runs until OnDisappearing sets endLoop, and starts again each
        // time the page appears. While the connection is not validated it spins without any delay.
        Task.Run(async () =>
        {
            do
            {
                if (_usbService.ConnectionValidated())
                {
                    try
                    {
                        byte[] data = _usbService.Receive();
                        if (data is { Length: > 0 })
                        {
                            OnMessageReceived(Encoding.ASCII.GetString(data));
                        }
                    }
                    catch (Exception ex)
                    {
                        // This runs off the UI thread, so the alert is shown from the main thread
                        // and its task is discarded: the loop keeps polling.
                        MainThread.BeginInvokeOnMainThread(() => _ = DisplayAlert("Error", ex.Message, "OK"));
                    }

                    await Task.Delay(2);
                }
            } while (!endLoop);
        });

        // The plot model is assigned before "getsys" is sent in the same callback, so the redraw
        // that follows a reply has a model to draw on.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            plotGrap.CreateModelLine();
            PlotView.Model = plotGrap.model;

            if (_usbService.ConnectionValidated())
            {
                _usbService.Send(Encoding.UTF8.GetBytes("getsys\r\n"));
            }
            else
            {
                _ = DisplayAlert("Error", "USB connection lost.Connect again", "OK");
            }
        });
    }

    /// <summary>
    /// A code of 1 means connected and 2 means "Not Extended"; every other value is reported as not
    /// connected.
    /// </summary>
    void OnUsbConnectionChanged(int connected, string Fw)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            switch (connected)
            {
                case 1:
                    ShowMessage("Connected");
                    break;
                case 2:
                    ShowMessage("Not Extended");
                    break;
                default:
                    ShowMessage("Not connected");
                    break;
            }
        });
    }

    private void OnMessageReceived(string Data)
    {
        receivedBuffer += Data;

        // Each pass takes one line, including its '\n'. For example, a buffer of "ab\ncd" passes
        // "ab\n" to GetData and keeps "cd" for the next chunk.
        while (receivedBuffer.Contains("\n"))
        {
            int newlineIndex = receivedBuffer.IndexOf('\n');
            string line = receivedBuffer.Substring(0, newlineIndex + 1);

            receivedBuffer = receivedBuffer.Substring(newlineIndex + 1);
            int ret = Envi.GetData(line);
            if (ret != (int)retOut.retOkNone)
            {
                // Refresh writes LocalParam back into Envi.Env.SpLine1..4. Result 3 copies the
                // parsed values in first, so they are not overwritten by the old slider values.
                // Other results keep the current LocalParam.
                if (ret == 3)
                {
                    LocalParam.Param1 = Envi.Env.SpLine1;
                    LocalParam.Param2 = Envi.Env.SpLine2;
                    LocalParam.Param3 = Envi.Env.SpLine3;
                    LocalParam.Param4 = Envi.Env.SpLine4;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The map the device reports is no choice of the user's, so it is not sent back.
                    comboBoxPicker.SelectedIndexChanged -= PickerSelChange;
                    // CurveMap is used directly as a picker index, so it has to fall within the
                    // picker's item range.
                    comboBoxPicker.SelectedIndex = Envi.Env.CurveMap;
                    comboBoxPicker.SelectedIndexChanged += PickerSelChange;
                    Refresh();
                });
            }
        }
    }

    protected override void OnDisappearing()
    {
        endLoop = true;

        _usbService.UsbConnectionChanged -= OnUsbConnectionChanged;

        if (_usbService.ConnectionValidated())
        {

            // Sends the same value the checkbox sends when unchecked, plus set_10=0, but only
            // while the connection is validated.
            _usbService.Send(Encoding.UTF8.GetBytes("set_00=0\r\n"));
            _usbService.Send(Encoding.UTF8.GetBytes("set_10=0\r\n"));
        }
    }

    void Refresh()
    {
        try
        {
            // Values above 100 switch the entry to dark red, and any other value uses plain red.
            if (Envi.Env.BrakePot > 100)
            {
                DataEntry1.BackgroundColor = Colors.DarkRed;
            }
            else
                DataEntry1.BackgroundColor = Colors.Red;

            DataEntry1.Text = Envi.Env.BrakePot.ToString();
            DataEntry2.Text = (Envi.Env.InitialForce + Envi.Env.SensPot).ToString();
            DataEntry3.Text = (Envi.Env.CurvePot).ToString();
            // Shows the mean of the four parameters as a percentage. For example, 100, 100, 50 and
            // 50 give 25 * 300 / 100 = 75, shown as "75%".
            TotSp.Text = (25 * (LocalParam.Param1 + LocalParam.Param2 + LocalParam.Param3 + LocalParam.Param4) / 100).ToString() + "%";

            Envi.Env.SpLine1 = LocalParam.Param1;
            Envi.Env.SpLine2 = LocalParam.Param2;
            Envi.Env.SpLine3 = LocalParam.Param3;
            Envi.Env.SpLine4 = LocalParam.Param4;

            // Derives the force argument the same way as DataEntry2, as InitialForce + SensPot.
            plotGrap.UpdatePlots(Envi.Env.Xpos, Envi.Env.SpLine1, Envi.Env.SpLine2, Envi.Env.SpLine3, Envi.Env.SpLine4, Envi.Env.InitialForce + Envi.Env.SensPot, Envi.Env.Out, Envi.Env.MaxBit, Envi.Env.Abs, -5, Envi.Env.TrigC, Envi.Env.Hrs, Envi.Env.MinBit, Envi.Env.BrakePot);

            // Relies on the model assigned in OnAppearing; true asks the plot to refresh its data
            // as well as redraw.
            PlotView.Model.InvalidatePlot(true);

        }
        catch
        {

        }
    }

    private void OnCPotCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (_usbService.ConnectionValidated())
        {
            if (e.Value == true)
            {
                _usbService.Send(Encoding.UTF8.GetBytes("set_00=1\r\n"));
            }
            else
                _usbService.Send(Encoding.UTF8.GetBytes("set_00=0\r\n"));
        }
    }

    private static void ShowMessage(string msg)
    {
        // Android-only toast; the null-conditional call shows it only if MakeText returned an
        // instance.
        Android.Widget.Toast.MakeText(Android.App.Application.Context, msg, Android.Widget.ToastLength.Short)?.Show();
    }

    private void OnMapSendSaveClicked(object sender, EventArgs e)
    {
        if (_usbService.ConnectionValidated())
        {
            if (sender is Button button)
            {
                // The button's CommandParameter becomes the fifth field, or "0" when none is set.
                // For example, params 10, 20, 30 and 40 with parameter 1 give
                // "set_05=10;20;30;40;1\r\n".
                string pParameter = button.CommandParameter?.ToString() ?? "0";
                string data = "set_05=" + $"{LocalParam.Param1};{LocalParam.Param2};{LocalParam.Param3};{LocalParam.Param4};{pParameter}" + "\r\n";
                _usbService.Send(Encoding.UTF8.GetBytes(data));
            }
        }
    }

    private void OnSliderDragCompleted(object sender, EventArgs e)
    {
        if (_usbService.ConnectionValidated())
        {
            // Uses the same command layout as the button handler, but the fifth field is always 0.
            string data = "set_05=" + $"{LocalParam.Param1};{LocalParam.Param2};{LocalParam.Param3};{LocalParam.Param4};0" + "\r\n";

            _usbService.Send(Encoding.UTF8.GetBytes(data));
        }
        // Runs whether or not the command was sent, so the plot and totals follow the sliders even
        // while disconnected.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Refresh();
        });
    }

    private void OnMapReadClicked(object sender, EventArgs e)
    {
        if (_usbService.ConnectionValidated())
        {
            _usbService.Send(Encoding.UTF8.GetBytes("getsys\r\n"));
        }
        else
        {
            _ = DisplayAlert("Error", "USB connection lost.Connect again", "OK");
        }
    }

    void PickerSelChange(object sender, EventArgs e)
    {
        if (_usbService.ConnectionValidated())
        {
            _usbService.Send(Encoding.UTF8.GetBytes("set_00=0\r\n"));
            // Blocks the calling thread for 10 ms between commands, so the device receives set_00
            // and set_04 spaced apart.
            Thread.Sleep(10);
            // "D2" pads the index to two digits, so index 3 is sent as "set_04=03".
            _usbService.Send(Encoding.UTF8.GetBytes("set_04=" + comboBoxPicker.SelectedIndex.ToString("D2") + "\r\n"));
            Thread.Sleep(10);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Unchecks the box to match the set_00=0 just sent.
                potCheckBox.IsChecked = false;
            });
            ShowMessage("map changed");
            // Sends "getsys" so the device reports its state after the map change; the reply
            // arrives through the polling loop.
            WaitData();
        }
        else
        {
            _ = DisplayAlert("Error", "USB connection lost.Connect again", "OK");
        }
    }

    private void WaitData()
    {
        if (_usbService.ConnectionValidated())
        {
            _usbService.Send(Encoding.UTF8.GetBytes("getsys\r\n"));
        }
        else
        {
            _ = DisplayAlert("Error", "USB connection lost.Connect again", "OK");
        }
    }
}
