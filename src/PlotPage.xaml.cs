/*
 * Shows live telemetry from a USB device and times laps from it. A background loop polls the USB
 * service, joins the received bytes into newline-terminated messages and passes each one to the
 * protocol parser. Depending on the parser's result, the message is either logged and fed to lap
 * detection on the main thread, or used to refresh the gauges and plots. Two mutually exclusive
 * checkboxes choose between a three-segment learning detector and a single-segment detector. Both
 * detectors time laps with Environment.TickCount64, save their learned durations through
 * ConfigManager and update per-segment min/new/max charts. The timing state, the learned durations
 * and the segment counters are reset whenever a lap mode is switched on.
 */
using Microsoft.Maui.Storage;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace CoSApp;

public partial class PlotPage : ContentPage
{
    /// <summary>
    /// Holds the lap detection settings loaded at construction: MinTime, Tolerance and the learned
    /// reference durations TMax and TMid. Every lap and every Save writes this object back through
    /// ConfigManager.SaveConfig.
    /// </summary>
    private Settings LapDetPar = ConfigManager.LoadConfig();
    /// <summary>
    /// Hold the candidate durations seen during the current lap in learning mode. They are copied
    /// into LapDetPar.TMax and LapDetPar.TMid only when a full lap is confirmed, so a lap that is
    /// broken off partway does not overwrite the saved references.
    /// </summary>
    private long[] LastMax = new long[2] { 0, 0 };
    private long[] LastMid = new long[2] { 0, 0 };
    public LapTiming Timing = new LapTiming();
    private CoSAclass.CoSA_protocol Envi = new CoSAclass.CoSA_protocol();
    /// <summary>
    /// Current step of the three-step detector in LapDetect. Its default value is whichever
    /// LearningSect member is 0, and enabling a lap mode sets it to FirstRect.
    /// </summary>
    private LearningSect LearningSTATE;
    private bool ProcessData = false;
    /// <summary>
    /// Set while OnCLapCheckedChanged changes IsChecked itself, so that the CheckedChanged events
    /// those changes raise return straight away instead of running the handler again.
    /// </summary>
    private bool _suppressLapCheckedChanged;
    private ObservableCollection<SectorsTrack> SecTrackMax { get; set; } = new ObservableCollection<SectorsTrack>();
    private ObservableCollection<SectorsTrack> SecTrackMid { get; set; } = new ObservableCollection<SectorsTrack>();
    private readonly CoSAclass.Plotting plotGrap = new CoSAclass.Plotting();
    private bool endLoop = false;
    private const int MAXSEG = 20;
    /// <summary>
    /// Count the "SB;" and "SM;" events since the last lap or reset. UpdateMinMaxPlot uses these
    /// counts to pick a segment slot, and they stop increasing at MAXSEG.
    /// </summary>
    private int TotalMid = 0;
    private int TotalMax = 0;
    private const int MAX = 1030;
    private readonly CoSApp.Services.IUsbService _usbService;

    public PlotPage(CoSApp.Services.IUsbService usbService) : base()
    {
        InitializeComponent();
        _usbService = usbService;
        // The lap clock starts now, so the first lap is measured from the moment the page is built
        // or from the last reset.
        Timing.Timems = Environment.TickCount64;
        // Starts high, so the first lap that passes the minimum-time check becomes the best lap.
        Timing.Best = 4.29496729e+09;

        MinLapDur.Text = LapDetPar.MinTime.ToString();
        Sect.Text = LapDetPar.Tolerance.ToString();
    }

    /// <summary>
    /// Wires the USB status callback and starts a background polling loop that runs until
    /// OnDisappearing sets endLoop. The plot models are created on the main thread before the
    /// PlotViews get them, and "getsys" is sent only after that.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _usbService.UsbConnectionChanged += OnUsbConnectionChanged;
        endLoop = false;
        // Task periodica
        Task.Run(async () =>
        {
            do
            {
                // Polls every 2 ms while a validated connection exists. The loop runs on a worker
                // thread, and it stops within one delay after OnDisappearing sets endLoop.
                if (_usbService.ConnectionValidated())
                {
                    try
                    {
                        byte[] buffer = _usbService.Receive();
                        if (buffer != null && buffer.Length > 0)
                        {
                            string data = Encoding.ASCII.GetString(buffer);
                            OnMessageReceived(data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This runs on a worker thread, so the alert is shown from the main
                        // thread and not awaited: the loop keeps polling after an error.
                        MainThread.BeginInvokeOnMainThread(() => DisplayAlert("Error", ex.Message, "OK"));
                    }
                }
                await Task.Delay(2);
            } while (!endLoop);
        });
        // Resets the segment statistics and clears the StatMax and StatMid series.
        SectTrackInit();

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Inizializza il modello del grafico
            plotGrap.CreateModelLine();
            PlotView.Model = plotGrap.model;

            // Inizializza il modello del grafico
            plotGrap.CreateStatMax();
            PlotSectMax.Model = plotGrap.StatMax;
            // Inizializza il modello del grafico
            plotGrap.CreateStatMid();
            PlotSectMid.Model = plotGrap.StatMid;
            // Inizializza il modello del grafico
            plotGrap.CreateModelTime();
            PlotTime.Model = plotGrap.modelTime;

            if (_usbService.ConnectionValidated())
            {
                // Sent only after the models are attached, so that a reply processed by Refresh
                // finds PlotView.Model and PlotTime.Model already set.
                _usbService.Send(Encoding.UTF8.GetBytes("getsys\r\n"));
            }
            else
            {
                DisplayAlert("Error", $"USB connection lost.Connect again", "OK");
            }
        });

    }

    /// <summary>
    /// Raised by the USB service, so it runs on the main thread before showing a toast. A value of
    /// 1 means connected and 2 means "Not Extended"; any other value is reported as not connected.
    /// </summary>
    private void OnUsbConnectionChanged(int connected, string Fw)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Check the connection

            if (connected == 1)
            {
                ShowMessage("Connected");
            }
            else if (connected == 2)
            {
                ShowMessage("Not Extended");
            }
            else
            {
                ShowMessage("Not connected");
            }
        });
    }

    /// <summary>
    /// Holds the end of a message that has not been completed yet. Only the polling loop reads or
    /// writes it, so it does not need to be locked.
    /// </summary>
    private string receivedBuffer = string.Empty; // Buffer di appoggio

    private void OnMessageReceived(string Data)
    {
        // Append data to the buffer
        receivedBuffer += Data;

        // Process complete messages ending with '\n'
        while (receivedBuffer.Contains("\n"))
        {
            int index = receivedBuffer.IndexOf('\n');
            // The newline is kept in the message, so it also ends up in the log line and in the
            // text passed to LapDetect, LongDetect and UpdateMinMaxPlot.
            string completeMessage = receivedBuffer.Substring(0, index + 1);
            receivedBuffer = receivedBuffer.Substring(index + 1); // Trim the processed message

            // Process the complete message
            int RetVal = Envi.GetData(completeMessage);
            // An event result is logged and sent to lap detection. Any result other than
            // retOkEvent or retOkNone refreshes the gauges and plots from Envi.Env. A retOkNone
            // result does nothing.
            if (RetVal == (int)CoSAclass.retOut.retOkEvent)
            {
                // Log message to file
                try
                {
                    // Appends to log.xml and opens the file once per event. Enabling a lap mode
                    // moves this file to log.bkp.
                    using (StreamWriter writer = new StreamWriter(Path.Combine(FileSystem.AppDataDirectory, "log.xml"), true))
                    {
                        string TotalMidMax = "";
                        // The log prefix is the segment counter as it stands before
                        // UpdateMinMaxPlot increases it later on the main thread. For example, the
                        // third "SM;" after a lap is logged with "02".
                        if (completeMessage.StartsWith("SM;") == true)
                        {
                            TotalMidMax = TotalMax.ToString("D2");
                        }
                        else if (completeMessage.StartsWith("SB;") == true)
                        {
                            TotalMidMax = TotalMid.ToString("D2");
                        }
                        else
                        {
                            TotalMidMax = "?";
                        }

                        // Format the TimeStamp string
                        string TimeStamp = $"{DateTime.Now:HH:mm:ss.fff} - {TotalMidMax} {completeMessage}";
                        writer.WriteLine(TimeStamp);

                        // Detection runs on the main thread because it reads the checkboxes and
                        // updates controls. Only the checked mode runs, and if neither box is
                        // checked the event is only logged.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (LapCheckBox.IsChecked == true)
                            {
                                LapDetect(completeMessage);
                            }
                            else if (LapCheckLong.IsChecked == true)
                            {
                                LongDetect(completeMessage);
                            }
                        });
                    }

                }
                catch
                {
                    // Any failure while logging, including a failure to open the file, also skips
                    // lap detection for that message.
                    OutDebug("Error\r\n");
                }
            }
            else if (RetVal != (int)CoSAclass.retOut.retOkNone)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Refresh();
                });
            }
        }
    }
    private void OutDebug(string tmp)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Keeps the debug box short: once it holds more than 500 characters, the next message
            // replaces the text instead of being appended.
            if (DebugTB.Text.Length > 500)
            {
                DebugTB.Text = tmp;
            }
            else
            {
                DebugTB.Text += tmp;
            }
        });
    }

    private void OutAI(string tmp, bool clean)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // When clean is true, the text is replaced even if it is short. Every message is also
            // appended with a timestamp to logStat.xml.
            if (StateM.Text.Length > 500 | clean == true)
            {
                StateM.Text = tmp;
            }
            else
            {
                StateM.Text += tmp;
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(FileSystem.AppDataDirectory, "logStat.xml"), true))
            {
                writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} - {tmp}");
            }

        });
    }

    protected override void OnDisappearing()
    {
        // Stops the polling loop and unsubscribes from USB events. It then sends set_00=0 and
        // set_10=0, the same commands the two checkboxes send when they are turned off.
        endLoop = true;
        _usbService.UsbConnectionChanged -= OnUsbConnectionChanged;
        // Assicurati di disconnetterti quando la pagina viene chiusa
        if (_usbService.ConnectionValidated())
        {
            _usbService.Send(Encoding.UTF8.GetBytes("set_00=0\r\n"));
            _usbService.Send(Encoding.UTF8.GetBytes("set_10=0\r\n"));
        }
    }

    private void RefreshTime()
    {
        DataEntry4.Text = $"{Timing.Laps}";
        // Timing.Last and Timing.Best are durations in milliseconds. Best is shown in green when
        // the lap just finished set it.
        DataEntry5.Text = MillisecondiToText(Timing.Last);
        DataEntry6.Text = MillisecondiToText(Timing.Best);
        if (Timing.Best == Timing.Last)
        {
            DataEntry6.BackgroundColor = Colors.Green;
        }
        else
        {
            DataEntry6.BackgroundColor = Colors.Grey;
        }

        string[] parts = DataEntry5.Text.Split('.');
        // Reads the lap time aloud as seconds and hundredths: "83.456" is spoken as "83 45". This
        // needs MillisecondiToText to put at least two digits after the dot, which its D3 format
        // does.
        AndroidSpeak.Speak($"{parts[0]} {parts[1].Substring(0, 2)}", 2.1f, 0.9f);
    }
    private void Refresh()
    {
        try
        {
            // A BrakePot reading above 100 switches the box to a darker red.
            if (Envi.Env.BrakePot > 100)
            {
                DataEntry1.BackgroundColor = Colors.DarkRed;
            }
            else
            {
                DataEntry1.BackgroundColor = Colors.Red;
            }
            DataEntry1.Text = Envi.Env.BrakePot.ToString();
            // The displayed force is the sum of InitialForce and SensPot, and the same sum is
            // plotted below.
            DataEntry2.Text = (Envi.Env.InitialForce + Envi.Env.SensPot).ToString();
            DataEntry3.Text = Envi.Env.CurvePot.ToString();

            plotGrap.UpdatePlots(Envi.Env.Xpos, Envi.Env.SpLine1, Envi.Env.SpLine2, Envi.Env.SpLine3, Envi.Env.SpLine4,
                Envi.Env.InitialForce + Envi.Env.SensPot, Envi.Env.Out, Envi.Env.MaxBit, Envi.Env.Abs, -5, Envi.Env.TrigC, Envi.Env.Hrs, Envi.Env.MinBit, Envi.Env.BrakePot);
            // The models change in place, so both views are invalidated to redraw them.
            PlotView.Model.InvalidatePlot(true);

            PlotTime.Model.InvalidatePlot(true);
        }
        catch
        {

        }
    }
    // Event handler comune
    private void OnCLapCheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Returns early for events raised by this handler's own IsChecked changes, which the
        // try/finally block below brackets.
        if (_suppressLapCheckedChanged)
            return;

        var changed = sender as CheckBox;
        if (changed == null)
            return;

        // The two lap checkboxes act as a pair: this finds the one that did not raise the event.
        var other = changed == LapCheckBox ? LapCheckLong : LapCheckBox;

        try
        {
            _suppressLapCheckedChanged = true;
            if (e.Value)
            {
                // a chi viene spuntato prevale su quello che resta spuntato
                if (other != null)
                {
                    // Checking a box clears the other, so at most one lap mode is active.
                    other.IsChecked = false;
                }
            }
            else
            {
                // se spengo l'attuale verifico che l'altro sia eventualmente spuntato e prevale su di esso
                if (other != null && other.IsChecked)
                {
                    // If the box that was unchecked still has a checked partner, the checked state
                    // moves back to the box the user touched.
                    changed.IsChecked = true;
                    other.IsChecked = false;
                }
            }
        }
        finally
        {
            _suppressLapCheckedChanged = false;
        }

        // Aggiorna lo stato del client
        bool longMaxOn = LapCheckBox?.IsChecked == true || LapCheckLong?.IsChecked == true;
        // set_10=1 is sent while either lap mode is on, and set_10=0 when both are off.
        if (_usbService.ConnectionValidated())
        {
            if (longMaxOn)
            {
                _usbService.Send(Encoding.UTF8.GetBytes("set_10=1\r\n"));
            }
            else
            {
                _usbService.Send(Encoding.UTF8.GetBytes("set_10=0\r\n"));
            }
        }

        if (longMaxOn)
        {
            // esegui backup del log corrente come log.bkp (no timestamp)
            var appData = FileSystem.AppDataDirectory;
            var currentLog = Path.Combine(appData, "log.xml");
            var backupLog = Path.Combine(appData, "log.bkp");
            if (File.Exists(currentLog))
            {
                try
                {
                    // The current log is moved to log.bkp, replacing any earlier backup, so the
                    // new session starts a new log.xml.
                    File.Move(currentLog, backupLog, overwrite: true);
                }
                catch (Exception ex)
                {
                    ShowMessage("Backup log fallito: " + ex.Message);
                }
            }

            // Reset
            LearningSTATE = LearningSect.FirstRect;
            // Clearing the learned durations makes matchDuration accept the next value of each
            // kind, so the detector learns the track again. TMid[1] is not touched because only
            // TMid[0] is used.
            LapDetPar.TMax[0] = 0;
            LapDetPar.TMax[1] = 0;
            LapDetPar.TMid[0] = 0;
            Timing.Timems = Environment.TickCount64;
            Timing.Best = 4.29496729e+09;
            Timing.Laps = 0;
            TotalMid = 0;
            TotalMax = 0;
            ProcessData = false;
            // Clearing the segment counters and the slots together means the next session's
            // statistics start from zero.
            SectTrackInit();
            // Clear UI
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DataEntry4.Text = "-";
                DataEntry5.Text = "-";
                DataEntry6.Text = "-";
                StateM.Text = "";
                DebugTB.Text = "";
            });
        }

    }

    private void SectTrackInit()
    {
        SecTrackMax.Clear();
        // The slot names run from "Max 1" to "Max 20", which are indices 0 to 19. UpdateMinMaxPlot
        // looks slots up by name, not by index.
        foreach (var Item in Enumerable.Range(1, MAXSEG).Select(n =>
            new SectorsTrack { SectName = $"Max {n}", Min = 0, New = 0, Max = 0 }))
        {
            SecTrackMax.Add(Item);
        }

        SecTrackMid.Clear();
        foreach (var Item in Enumerable.Range(1, MAXSEG).Select(n =>
            new SectorsTrack { SectName = $"Mid {n}", Min = 0, New = 0, Max = 0 }))
        {
            SecTrackMid.Add(Item);
        }

        plotGrap.StatMax.Series.Clear();
        plotGrap.StatMax.Annotations.Clear();
        plotGrap.StatMax.InvalidatePlot(true);
        plotGrap.StatMid.Series.Clear();
        plotGrap.StatMid.Annotations.Clear();
        plotGrap.StatMid.InvalidatePlot(true);
    }

    /// <summary>
    /// Sends set_00=1 or set_00=0 to follow the checkbox. This is sent only while the connection is
    /// validated, so a change made while disconnected is not sent.
    /// </summary>
    private void OnCPotCheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (_usbService.ConnectionValidated())
        {
            if (e.Value)
            {
                _usbService.Send(Encoding.UTF8.GetBytes("set_00=1\r\n"));
            }
            else
            {
                _usbService.Send(Encoding.UTF8.GetBytes("set_00=0\r\n"));
            }
        }

    }


    private bool matchDuration(long Reference, long NewVal)
    {
        // A reference of 0 means nothing has been learned yet, so any value matches and callers
        // then store it as the new reference.
        if (Reference == 0)
        {
            return true;
        }
        // Tolerance is a percentage and integer division truncates it. For example, a reference of
        // 1000 with Tolerance 10 gives lim 100 and accepts 900 to 1100.
        long lim = Reference * LapDetPar.Tolerance / 100;
        return NewVal >= Reference - lim && NewVal <= Reference + lim;
    }
    static string MillisecondiToText(double millisecondi)
    {
        // Example: 83456.7 ms gives 83 seconds and 456 milliseconds, formatted as "83.456".
        int secondi = (int)(millisecondi / 1000);
        int millis = (int)(millisecondi % 1000);
        return $"{secondi}.{millis:D3}";
    }

    private void LongDetect(string TimeEvent)
    {
        // Single-segment mode uses only "SM;" values. The first one becomes the reference, and
        // each later one is compared with it.
        string[] splits = TimeEvent.Split(';');
        long longVal = 0;
        if ((TimeEvent.StartsWith("SM;") == true) && splits.Length > 1 && long.TryParse(splits[1], out longVal) == true)
        {
            ProcessData = matchDuration(LapDetPar.TMax[0], longVal);
            if (LapDetPar.TMax[0] == 0)
            {
                LapDetPar.TMax[0] = longVal;
                TotalMid = 0;
                TotalMax = 0;
            }
            if (ProcessData == true)
            {
                // passaggio della curva rilevato !
                double diff = Environment.TickCount64 - Timing.Timems;

                // Matches that come sooner than MinTime after the last lap are ignored, which
                // keeps a repeated match on one pass from counting as extra laps.
                if (diff >= LapDetPar.MinTime)
                {
                    Timing.Timems = Environment.TickCount64;
                    Timing.Laps++;
                    if (diff < Timing.Best)
                    {
                        Timing.Best = diff;
                    }
                    Timing.Last = diff;

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        RefreshTime();
                    });
                    // After each lap, the reference becomes the value just measured, so it follows
                    // slow drift in the segment duration.
                    LapDetPar.TMax[0] = longVal;
                    ConfigManager.SaveConfig(LapDetPar);
                    OutAI("Lap detected!\r\n", false);
                    TotalMid = 0;
                    TotalMax = 0;
                }
            }
            else
            {
                // On a miss, the reference shrinks by 2% with integer truncation. For example,
                // 1000 becomes 980 and then 960, which lowers the accepted band until a shorter
                // segment matches again.
                LapDetPar.TMax[0] = LapDetPar.TMax[0] * 98 / 100;
            }
        }
        UpdateMinMaxPlot(TimeEvent);
    }

    private void LapDetect(string TimeEvent)
    {
        string[] splits = TimeEvent.Split(';');
        long longVal = 0;

        // The detector walks FirstRect, then MidPart, then SecondRect: a "SM;" value near TMax[0],
        // then a "SB;" value near TMid[0], then a "SM;" value near TMax[1]. Events of the other
        // kind are ignored in each state.
        switch (LearningSTATE)
        {
            case LearningSect.FirstRect:
                // parte prima tratto rettilineo
                if ((TimeEvent.StartsWith("SM;") == true) && splits.Length > 1 && long.TryParse(splits[1], out longVal) == true)
                {
                    // When TMax[0] is still 0, the check passes, so during learning the first
                    // "SM;" value seen becomes both the reference and the candidate.
                    ProcessData = matchDuration(LapDetPar.TMax[0], longVal);
                    if (LapDetPar.TMax[0] == 0)
                    {
                        LapDetPar.TMax[0] = longVal;
                        LastMax[0] = longVal;
                    }
                    if (ProcessData == true)
                    {
                        LastMax[0] = longVal;
                        OutAI("ma0: " + LapDetPar.TMax[0].ToString() + " - " + LastMax[0].ToString() + "\r\n",  false);
                        LearningSTATE = LearningSect.MidPart;
                    }
                }
                break;
            case LearningSect.MidPart:
                // central brake part
                if ((TimeEvent.StartsWith("SB;") == true) && splits.Length > 1 && long.TryParse(splits[1], out longVal) == true)
                {
                    ProcessData = matchDuration(LapDetPar.TMid[0], longVal);
                    if (LapDetPar.TMid[0] == 0)
                    {
                        LapDetPar.TMid[0] = longVal;
                        LastMid[0] = longVal;
                    }
                    if (ProcessData == true)
                    {
                        LastMid[0] = longVal;
                        OutAI("mi0: " + LapDetPar.TMid[0].ToString() + " - " + LastMid[0].ToString() + "\r\n", false);
                        LearningSTATE = LearningSect.SecondRect;
                    }
                    else
                    {
                        // A "SB;" value outside the tolerance means the pattern broke, so the
                        // search starts again from the first straight.
                        LearningSTATE = LearningSect.FirstRect;
                    }
                }
                break;
            case LearningSect.SecondRect:
                // second fast rectilinear part
                if ((TimeEvent.StartsWith("SM;") == true) && splits.Length > 1 && long.TryParse(splits[1], out longVal) == true)
                {
                    // When TMax[1] is 0, this first pass always matches and counts as a lap
                    // candidate. That is why "Learning complete!" is reported here.
                    ProcessData = matchDuration(LapDetPar.TMax[1], longVal);
                    if (LapDetPar.TMax[1] == 0)
                    {
                        LapDetPar.TMax[1] = longVal;
                        LastMax[1] = longVal;
                        OutAI("Learning complete!\r\n", false);
                        TotalMid = 0;
                        TotalMax = 0;
                    }
                    if (ProcessData == true)
                    {
                        LastMax[1] = longVal;
                        OutAI("ma1: " + LapDetPar.TMax[1].ToString() + " - " + LastMax[1].ToString() + "\r\n", false);
                        // passaggio della curva rilevato !
                        double diff = Environment.TickCount64 - Timing.Timems;
                        if (diff >= LapDetPar.MinTime)
                        {
                            Timing.Timems = Environment.TickCount64;
                            Timing.Laps++;
                            if (diff < Timing.Best)
                            {
                                Timing.Best = diff;
                            }
                            Timing.Last = diff;

                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                RefreshTime();
                            });

                            // The references are saved only after a full lap. They take the values
                            // measured on this lap, not the older learned ones.
                            LapDetPar.TMax[0] = LastMax[0];
                            LapDetPar.TMax[1] = LastMax[1];
                            LapDetPar.TMid[0] = LastMid[0];
                            ConfigManager.SaveConfig(LapDetPar);
                            LearningSTATE = LearningSect.FirstRect;
                            OutAI("Lap detected!\r\n", false);
                            TotalMid = 0;
                            TotalMax = 0;
                        }
                        else
                        {
                            // A match that comes too soon is not counted as a lap. If the same
                            // value also fits the first-straight reference, it starts a new
                            // sequence at MidPart.
                            ProcessData = matchDuration(LapDetPar.TMax[0], longVal);

                            if (ProcessData == true)
                            {
                                LastMax[0] = longVal;
                                OutAI("Ema0: " + LapDetPar.TMax[0].ToString() + " - " + LastMax[0].ToString() + "\r\n", false);
                                LearningSTATE = LearningSect.MidPart;
                            }
                            else
                            {
                                LearningSTATE = LearningSect.FirstRect;
                            }
                        }
                    }
                    else
                    {
                        // A value that does not match the second straight is tested as a possible
                        // first straight. If it does not match that either, the state stays at
                        // SecondRect.
                        ProcessData = matchDuration(LapDetPar.TMax[0], longVal);

                        if (ProcessData == true)
                        {
                            LastMax[0] = longVal;
                            OutAI("Ema0: " + LapDetPar.TMax[0].ToString() + " - " + LastMax[0].ToString() + "\r\n", false);
                            LearningSTATE = LearningSect.MidPart;
                        }
                    }
                }
                break;
        }
        UpdateMinMaxPlot(TimeEvent);
    }
    /// <summary>
    /// Updates one min/new/max slot per event, chosen by how many events of that kind have come
    /// since the last reset. The first event uses counter 0, which matches no slot name, so it is
    /// skipped. The next one updates "Mid 1" or "Max 1" at index 0. Once the counter reaches
    /// MAXSEG, every later event updates slot 20.
    /// </summary>
    private void UpdateMinMaxPlot(string TimeEvent)
    {
        string TmpName = "";
        long longVal = 0;
        string[] splits = TimeEvent.Split(';');

        if (TimeEvent.StartsWith("SB;") == true)
        {
            OutDebug(TotalMid.ToString("D2") + " - " + TimeEvent + "\r\n");
            // If the parse fails, longVal is 0. A 0 then lowers Min only when Min is already set,
            // because a Min of 0 is treated as unset.
            long.TryParse(splits[1], out longVal);
            TmpName = "Mid " + TotalMid.ToString();
            int FoundIdx = SecTrackMid.ToList().FindIndex(x => (x.SectName == TmpName));
            if (FoundIdx >= 0)
            {

                SecTrackMid[FoundIdx].New = longVal;
                // A Min of 0 means the slot has no value yet, so the first value seen becomes the
                // minimum. Without this, Math.Min would keep 0 forever.
                if (SecTrackMid[FoundIdx].Min == 0)
                {
                    SecTrackMid[FoundIdx].Min = longVal;
                }
                SecTrackMid[FoundIdx].Min = Math.Min(SecTrackMid[FoundIdx].Min, longVal);
                SecTrackMid[FoundIdx].Max = Math.Max(SecTrackMid[FoundIdx].Max, longVal);

                // The value of FoundIdx is captured now, but the Min, New and Max values are read
                // from the slot when this runs on the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Passa i valori corretti per creare il grafico
                    plotGrap.UpdateGroup(
                        plotGrap.StatMid, // StatMid è il modello che contiene gli assi X e Y
                        "Mid", // Prefisso di nome
                        FoundIdx, // Indice del record
                        SecTrackMid[FoundIdx].Min, // Minimo del record
                        SecTrackMid[FoundIdx].New, // Valore nuovo
                        SecTrackMid[FoundIdx].Max // Massimo del record
                    );
                });
            }
            if (TotalMid < MAXSEG)
            {
                TotalMid++;
            }
        }
        else if (TimeEvent.StartsWith("SM;") == true)
        {
            OutDebug(TotalMax.ToString("D2") + " - " + TimeEvent + "\r\n");
            // Parsed in the same way as the "SB;" branch. The counter also increases when no slot
            // matched, which is how counter 0 moves on to slot 1.
            long.TryParse(splits[1], out longVal);
            TmpName = "Max " + TotalMax.ToString();
            int FoundIdx = SecTrackMax.ToList().FindIndex(x => (x.SectName == TmpName));
            if (FoundIdx >= 0)
            {

                SecTrackMax[FoundIdx].New = longVal;
                if (SecTrackMax[FoundIdx].Min == 0)
                {
                    SecTrackMax[FoundIdx].Min = longVal;
                }
                SecTrackMax[FoundIdx].Min = Math.Min(SecTrackMax[FoundIdx].Min, longVal);
                SecTrackMax[FoundIdx].Max = Math.Max(SecTrackMax[FoundIdx].Max, longVal);

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Passa i valori corretti per creare il grafico
                    plotGrap.UpdateGroup(
                        plotGrap.StatMax, // StatMax è il modello che contiene gli assi X e Y
                        "Max", // Prefisso di nome
                        FoundIdx, // Indice del record
                        SecTrackMax[FoundIdx].Min, // Minimo del record
                        SecTrackMax[FoundIdx].New, // Valore nuovo
                        SecTrackMax[FoundIdx].Max // Massimo del record
                    );
                });
            }
            if (TotalMax < MAXSEG)
            {
                TotalMax++;
            }

        }
    }

    private static void ShowMessage(string msg)
    {
        // Shows an Android toast with the application context, which works without a page
        // reference. That is why this method can be static.
        var context = Android.App.Application.Context;
        Android.Widget.Toast.MakeText(context, msg, Android.Widget.ToastLength.Short)?.Show();
    }

    private void OnSaveClicked(object sender, EventArgs e)
    {
        try
        {
            // int.Parse throws on empty or non-numeric text. Both fields are parsed before
            // anything is saved, so a bad value in either one sends the whole save to the fallback
            // below.
            LapDetPar.MinTime = int.Parse(MinLapDur.Text);
            LapDetPar.Tolerance = int.Parse(Sect.Text);
            LapDetPar.pathPoints = 2;
        }
        catch
        {
            // The fallback sets MinTime to 0, which turns off the minimum lap time, and Tolerance
            // to 20 percent through MAXSEG. These values are saved and are not shown back in the
            // entry fields.
            LapDetPar.MinTime = 0;
            LapDetPar.pathPoints = 0;
            LapDetPar.Tolerance = MAXSEG;
        }

        if (ConfigManager.SaveConfig(LapDetPar) == true)
        {
            ShowMessage("Saved");
        }
    }

    private async void OnExportClicked(object sender, EventArgs e)
    {
        try
        {
            var logPath = Path.Combine(FileSystem.AppDataDirectory, "log.xml");
            // A placeholder file is written so that the share request always has an existing file
            // to point to.
            if (!File.Exists(logPath))
            {
                // Se il file non esiste, crealo vuoto
                File.WriteAllText(logPath, "Log empty");
            }
            var request = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest
            {
                Title = "Log Export",
                File = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(logPath)
            };
            // Opens the platform share sheet for the current log.xml. A log that was moved to
            // log.bkp is not included.
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync(request);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error" + ex, "No export", "OK");
        }
    }
}
