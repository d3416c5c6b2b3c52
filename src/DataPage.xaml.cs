/*
 * Page that reads and writes a device's configuration through a USB service. On appearing, it
 * subscribes to connection changes and starts a background poll loop that feeds received text into
 * a line buffer. After a short delay it also asks the device for its settings with "getsys". Each
 * complete line goes to the CoSA_protocol object, and when parsing returns anything but retOkNone
 * the pickers and entries are refreshed on the main thread. The send button builds a single
 * "setsys=" line from Env, while a map picker change sends two short set commands and then reads
 * the settings again.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.PlatformConfiguration;
using CoSAclass;
using Microsoft.Maui.Controls;

namespace CoSApp;

public partial class DataPage : ContentPage
{
    /// <summary>
    /// Set by the poll loop around each handled chunk and read by PickerSelChange, which skips
    /// sending while it is true.
    /// </summary>
    bool isReading = false;
    bool endLoop = false;
    /// <summary>
    /// Env is also the page's binding context, so bound controls and the outgoing commands read the
    /// same values.
    /// </summary>
    CoSA_protocol Envi = new CoSA_protocol();
    /// <summary>
    /// Holds any text after the last newline until a later chunk completes the line.
    /// </summary>
    private string receivedBuffer = string.Empty;
    private readonly Services.IUsbService _usbService;
    public DataPage(Services.IUsbService usbService)
    {
        this.InitializeComponent();
        this.BindingContext = Envi.Env;
        _usbService = usbService;


    }


    /// <summary>
    /// Code 1 shows "Connected", 2 shows "Not Extended", and any other value shows "Not connected";
    /// the toast is posted to the main thread.
    /// </summary>
    private void OnUsbConnectionChanged(int connected, string Fw)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            switch (connected)
            {
                case 1: ShowMessage("Connected"); break;
                case 2: ShowMessage("Not Extended"); break;
                default:ShowMessage("Not connected"); break;
            }
        });
    }

    private void WaitData()
    {
        if (_usbService.ConnectionValidated())
        {
            // Only the request is sent here; the reply arrives through the poll loop and
            // OnMessageReceived.
            byte[] tBuffer = Encoding.UTF8.GetBytes("getsys\r\n");
            _usbService.Send(tBuffer);
        }
        else
            DisplayAlert("Error", "USB connection lost.Connect again", "OK");
    }


    private void OnMessageReceived(string Data)
    {     
        // Chunks can split lines: receiving "ab" then "c\nd" handles the line "abc" and keeps "d"
        // buffered.
        receivedBuffer += Data;
        while (receivedBuffer.Contains("\n"))
        {
            int index = receivedBuffer.IndexOf('\n');
            string line = receivedBuffer.Substring(0, index);
            // Trim drops the "\r" of a "\r\n" ending, along with surrounding spaces.
            line = line.Trim();
            receivedBuffer = receivedBuffer.Substring(index + 1);
            // The controls are refreshed only when GetData returns something other than retOkNone.
            if (Envi.GetData(line) != (int)retOut.retOkNone)
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.UpdateCfg();
                });


        }
    }
    private void UpdateCfg()
    {
        // The map the device reports is no choice of the user's, so it is not sent back.
        comboBoxPicker.SelectedIndexChanged -= PickerSelChange;
        comboBoxPicker.SelectedIndex = Envi.Env.CurveMap;
        comboBoxPicker.SelectedIndexChanged += PickerSelChange;
        comboBoxPicker2.SelectedIndex = Envi.Env.Responce;
        comboBoxPicker3.SelectedIndex = Envi.Env.DispMode;
        comboDrag.SelectedIndex = Envi.Env.IIRcoef;
        DataEntry1.Text = Envi.Env.ThsMin.ToString();
        DataEntry2.Text = Envi.Env.ThsMax.ToString();
        DataEntry3.Text = Envi.Env.SpLine1.ToString();
        DataEntry4.Text = Envi.Env.SpLine2.ToString();
        DataEntry5.Text = Envi.Env.SpLine3.ToString();
        DataEntry12.Text = Envi.Env.SpLine4.ToString();
        DataEntry6.Text = Envi.Env.SpTot.ToString();
        DataEntry8.Text = Envi.Env.InitialForce.ToString();
        DataEntry10.Text = Envi.Env.Trig.ToString();
    }


    private void OnSendDataClicked(object sender, EventArgs e)
    {

        if (_usbService.ConnectionValidated())
        {
            string cmdTx="";
            byte[] tBuffer;

            // Maps the IIRcoef index to its code: 2 gives "0001;", 1 gives "0002;", and any other
            // value gives "0004;".
            switch (Envi.Env.IIRcoef)
            { case 2:cmdTx = "0001;";break;
                case 1: cmdTx = "0002;"; break;
                default: cmdTx = "0004;";break;
            }

            // Each numeric field is zero-padded to four digits, so a ThsMin of 25 is sent as
            // "0025".
            cmdTx = $"setsys={Envi.Env.ThsMin.ToString("D4")};{Envi.Env.ThsMax.ToString("D4")};{cmdTx};{Envi.Env.CurveMap.ToString("D4")};{Envi.Env.SpLine1.ToString("D4")};{Envi.Env.SpLine2.ToString("D4")};{Envi.Env.SpLine3.ToString("D4")};{Envi.Env.SpLine4.ToString("D4")};{Envi.Env.DispMode.ToString("D4")};";
            
            
            // The response code comes from the picker's SelectedIndex rather than Env. Indexes 0
            // to 3 give 0100, 0010, 0004 and 0002, and no selection (-1) falls to 0010.
            switch (comboBoxPicker2.SelectedIndex)
            {
                case 0:cmdTx=cmdTx+"0100;"; break;
                case 1:cmdTx=cmdTx+"0010;";break;
                case 2:cmdTx=cmdTx+"0004;";break;
                case 3:cmdTx=cmdTx+"0002;";break;
                default:cmdTx=cmdTx+"0010;";break;
            }

            // InitialForce is clamped to 30..75 before sending, and the clamped value is stored
            // back into Env. Text that is no whole number keeps the InitialForce that Env holds.
            int force = int.TryParse(DataEntry8.Text, out int typed) ? typed : Envi.Env.InitialForce;
            // Typing "90" sends 75 and typing "12" sends 30.
            if (force>75)
            {
                Envi.Env.InitialForce = 75;
            }
            else if (force < 30)
            {
                Envi.Env.InitialForce = 30;
            }
            else
            {
                Envi.Env.InitialForce = force;
            }
            // The force field closes the command, which ends with "\r\n".
            cmdTx = cmdTx + $"{Envi.Env.InitialForce.ToString("D4")};" + "\r\n";
            tBuffer = Encoding.UTF8.GetBytes(cmdTx);
            _usbService.Send(tBuffer);
            OutDebug("snd: " + cmdTx);
        }
    }
    private void OnRdDataClicked(object sender, EventArgs e)
    {
        this.WaitData();
    }
    /// <summary>
    /// Subscribes to connection changes first, then resets endLoop so a loop can run again after an
    /// earlier disappearance.
    /// </summary>
    protected override  void OnAppearing()
    {
        base.OnAppearing();
        _usbService.UsbConnectionChanged += OnUsbConnectionChanged;
        endLoop = false;
        // Background poll loop. It reads only while the connection is validated, marks isReading
        // around each handled chunk, and keeps running until endLoop is set when the page
        // disappears; it starts again each time the page appears.
        Task.Run(async () =>
            {
                int cnt = 0;
                byte[] data;
                do
                {
                    if (_usbService.ConnectionValidated())
                    {
                        try
                        {
                            data = _usbService.Receive();
                            if (data != null && data.Length > 0)
                            {
                                isReading = true;
                                // Received bytes are decoded as ASCII, while outgoing commands are
                                // encoded as UTF-8.
                                OnMessageReceived(Encoding.ASCII.GetString(data));
                                OutDebug($"{cnt} DBG: {Encoding.ASCII.GetString(data)}\r\n");
                                cnt++;
                            }
                        }catch (Exception e)
                        {
                            // A failure in Receive or parsing is shown as an alert, and the loop
                            // keeps polling.
                            MainThread.BeginInvokeOnMainThread(() => DisplayAlert("Error", e.Message, "OK"));
                        }
                        await Task.Delay(2);
                        isReading = false;
                    }
                } while (!endLoop);
                return ;
            }
    );
        // Not awaited; the 500 ms delay in InitAsync lets the loop start before "getsys" is sent.
        _ = InitAsync();

    }
    private async Task InitAsync()
    {
        await Task.Delay(500);
        WaitData();

    }

    protected override void OnDisappearing()
    {
        // The loop sees this flag only at the end of its current pass.
        endLoop = true;
        Task.Delay(100);
        _usbService.UsbConnectionChanged -= OnUsbConnectionChanged;
    }

    private void Calculate_SPline(object sender, TextChangedEventArgs e)
    {
        // Recomputes the total from Envi whenever a wired entry's text changes.
        DataEntry6.Text = Envi.getSplineTot().ToString();
    }

    private void PickerSelChange(object sender, EventArgs e)
    {
        // UpdateCfg sets the map picker from device data with this handler detached, so that
        // device echo is not sent back as a new map command. A change made while the receive loop
        // is handling data is skipped too.
        if (isReading)
            return;
        if (_usbService.ConnectionValidated())
        {
            string cmdTx;
            byte[] tBuffer;
            // Sends "set_00=0" and then the map index, pausing 10 ms after each on the calling
            // thread. It then re-reads the settings so that UpdateCfg shows what the device holds.
            cmdTx = ("set_00=0\r\n");
            tBuffer = Encoding.UTF8.GetBytes(cmdTx);
            _usbService.Send(tBuffer);
            Thread.Sleep(10);
            // Index 3 is sent as "set_04=03".
            cmdTx = ($"set_04={comboBoxPicker.SelectedIndex.ToString("D2")}\r\n");
            tBuffer = Encoding.UTF8.GetBytes(cmdTx);
            _usbService.Send(tBuffer);
            Thread.Sleep(10);
            ShowMessage("map changed");
            WaitData();
        }
        else
            DisplayAlert("Error", "USB connection lost.Connect again", "OK");
    }
    private void OutDebug(String? tmp)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Once the text passes 200 characters, the next message replaces it instead of being
            // appended.
            if (DebugTB.Text.Length>200)
                DebugTB.Text = tmp;
            else
                DebugTB.Text += tmp;
        });
    }
    static void ShowMessage(string msg)
    {
        // Uses the Android toast API, so this call depends on the Android platform.
        Android.Widget.Toast.MakeText(Android.App.Application.Context, msg, Android.Widget.ToastLength.Short)?.Show();
    }

}
