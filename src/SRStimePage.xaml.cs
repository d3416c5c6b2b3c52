/*
 * Shows lap results that arrive as UDP text messages for up to three lanes and speaks them aloud.
 * The constructor keeps the screen awake and creates the receiver, while OnAppearing and
 * OnDisappearing pair up the listening and the USB event subscription so both exist only while the
 * page is shown. Each message is posted to the main thread before CheckAndTranslate updates the
 * labels. Speech speed and pitch come from two sliders and are shared by lap announcements and the
 * test button.
 */
using CoSApp.Services;
using System;
using System.Collections.ObjectModel;

namespace CoSApp;


public partial class SRStimePage : ContentPage
{
    /// <summary>
    /// Listens on port 5000 while the page is shown: OnAppearing starts it and OnDisappearing
    /// stops it.
    /// </summary>
    private readonly UdpReceiver _receiver;
    private readonly UdpBroadcastService _sender;
    private readonly IUsbService _usbService;
    private float _speechSpeed = 1.0f;
    private float _speechPitch = 1.0f;

    public ObservableCollection<UsbDeviceInfo> UsbDeviceInfos { get; set; } = new ObservableCollection<UsbDeviceInfo>();

    public SRStimePage(IUsbService usbService)
    {
        InitializeComponent();
        // Set once here and not reset when the page disappears.
        Microsoft.Maui.Devices.DeviceDisplay.KeepScreenOn = true;
        _usbService = usbService;

        _receiver = new UdpReceiver();
        _sender = new UdpBroadcastService();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Labels may only be changed on the main thread, so the callback posts each message there
        // instead of handling it directly.
        _receiver.Start(5000, (msg) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                CheckAndTranslate(msg);
            });
        });
        _usbService.UsbConnectionChanged += OnUsbConnectionChanged;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops the receiver; coming back to the page starts it again.
        _receiver.Stop();
        _usbService.UsbConnectionChanged -= OnUsbConnectionChanged;
    }

    private void OnUsbConnectionChanged(int connected, string Fw)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
        });
    }

    private static void ShowMessage(string msg)
    {
        Android.Widget.Toast.MakeText(Android.App.Application.Context, msg, Android.Widget.ToastLength.Short)?.Show();
    }

    /// <summary>
    /// Expects "L;lane;total;time;best"; the lane field is matched against the lane labels in order
    /// and the first match wins. Example: "L;2;5;11.0123;1" with Lane2 showing "2" sets Time2
    /// "11.0123" and Tot2 "5", splits the time into "11" and "0123", and speaks "2, 11, 01 Best".
    /// </summary>
    private void CheckAndTranslate(string msg)
    {
        string announce = "";
        if (msg.StartsWith("L;"))
        {
            string[] vs = msg.Split(';');
            // Fewer than five fields, no "L;" prefix or no matching lane leaves the announcement
            // empty, so nothing is spoken.
            if (vs.Length < 5)
            {
                return;
            }
            if (vs[1] == Lane1.Text)
            {
                // Labels are written before the time check, so a time without two decimal digits
                // still shows but is not announced.
                Tot1.Text = vs[2];
                Time1.Text = vs[3];
                string[] vt = vs[3].Split('.');
                if (vt.Length < 2 || vt[1].Length < 2)
                {
                    return;
                }
                // Lane 1 is announced without its lane name, unlike lanes 2 and 3.
                announce = vt[0] + ", " + vt[1].Substring(0,2);
                // Only the exact flag "1" counts as a best lap and updates the Best label.
                if (vs[4] == "1")
                {
                    announce = announce + " Best";
                    Best1.Text = vs[3];
                }
            }
            else if (vs[1] == Lane2.Text)
            {
                announce = Lane2.Text;
                Time2.Text = vs[3];
                Tot2.Text = vs[2];
                string[] vt = vs[3].Split('.');
                if (vt.Length < 2 || vt[1].Length < 2)
                {
                    return;
                }
                string xs = ", " + vt[0] + ", " + vt[1].Substring(0, 2);

                announce = announce + xs;
                if (vs[4] == "1")
                {
                    announce = announce + " Best";
                    Best2.Text = vs[3];
                }
            }
            else if (vs[1] == Lane3.Text)
            {
                announce = Lane3.Text;
                Tot3.Text = vs[2];
                Time3.Text = vs[3];
                string[] vt = vs[3].Split('.');
                if (vt.Length < 2 || vt[1].Length < 2)
                {
                    return;
                }
                string xs = ",  " + vt[0] + ", " + vt[1].Substring(0, 2);

                announce = announce + xs;
                if (vs[4] == "1")
                {
                    announce = announce + " Best";
                    Best3.Text = vs[3];
                }
            }
        }
        if (announce.Length > 0)
        {
            AndroidSpeak.Speak(announce, _speechSpeed, _speechPitch);            
        }
    }

    void OnSpeedSliderDragCompleted(object sender, EventArgs e)
    {
        // Refreshes the label from the stored speed, giving the same text as the value-changed
        // handler.
        Speed.Text = Math.Round(_speechSpeed * 10).ToString();
    }

    void OnSpeedSliderValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Rounding snaps the slider to whole steps, and the value is written back only when it
        // differs. Example: 12.4 becomes 12, speed 1.2, label "12".
        var newStep = (int)Math.Round(e.NewValue);
        if (sender is Slider slider && slider.Value != newStep)
        {
            slider.Value = newStep;
        }
        _speechSpeed = (newStep / 10f);
        Speed.Text = Math.Round(_speechSpeed * 10).ToString();
    }

    private void OnTestClicked(object sender, EventArgs e)
    {
        // The test speaks the same pattern as a best lap on another lane.
        AndroidSpeak.Speak(",  11, 01, Best", _speechSpeed, _speechPitch);
    }

    void OnPitchSliderValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Same snapping as the speed slider, applied to pitch.
        var newStep = (int)Math.Round(e.NewValue);
        if (sender is Slider slider && slider.Value != newStep)
        {
            slider.Value = newStep;
        }
        _speechPitch = (newStep / 10f);
        Spitch.Text = Math.Round(_speechPitch * 10).ToString();
    }

    void OnPitchSliderDragCompleted(object sender, EventArgs e)
    {
        Spitch.Text = Math.Round(_speechPitch * 10).ToString();
    }
}
