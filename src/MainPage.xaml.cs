using CoSApp.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Android.Widget;
using System.Collections.ObjectModel;
using System.Globalization;

namespace CoSApp
{
    public partial class MainPage : ContentPage
    {
        private readonly IUsbService _usbService;
        public ObservableCollection<UsbDeviceInfo> UsbDeviceInfos { get; set; } = new ObservableCollection<UsbDeviceInfo>();

        public MainPage(IUsbService usbService)
        {
            InitializeComponent();
            // The screen stays on for the whole app session, not just this page.
            DeviceDisplay.KeepScreenOn = true;
            _usbService = usbService;
        }
        /// <summary>
        /// The subscription here is paired with the unsubscribe in OnDisappearing. Without that
        /// pairing, returning from a pushed page would run the handler twice per event.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Aggiorna stato iniziale
            _usbService.UsbConnectionChanged+=OnUsbConnectionChanged;

            // 0 means not connected. Replaying the current state catches a connection made while
            // this page was hidden.
            if (_usbService.IsConnected != 0)
            {
                // Già connesso
                OnUsbConnectionChanged(_usbService.IsConnected,_usbService.FwVer);
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _usbService.UsbConnectionChanged -= OnUsbConnectionChanged;
        }
        private void OnUsbConnectionChanged(int connected, string Fw)
        {
            // The event may arrive off the UI thread, so FwVersion is touched only on the main
            // thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // State 1 is the extended firmware, 2 is the base firmware, and any other value
                // means disconnected.
                if (connected == 1)
                {
                    // Connesso
                    ShowMessage("Connected");
                    FwVersion.Text = Fw + " - Extended";
                }
                else if (connected == 2)
                {
                    ShowMessage("Not Extended");
                    FwVersion.Text = Fw + " - Base";
                }
                else
                {
                    // Non connesso
                    ShowMessage("Not connected");
                    FwVersion.Text = Fw;
                }
            });
        }

        /// <summary>
        /// Each click creates and pushes a new page instance sharing the same USB service.
        /// </summary>
        private void OnDataPageClicked(object sender, EventArgs e)
        {
            // Naviga verso la pagina dei dati
            var dataPage = new DataPage(_usbService);
            Navigation.PushAsync(dataPage);
        }

        private void OnPlotPageClicked(object sender, EventArgs e)
        {
            // Naviga verso la pagina dei grafici
            var plotPage = new PlotPage(_usbService);
            Navigation.PushAsync(plotPage);
        }
        private void OnMapPageClicked(object sender, EventArgs e)
        {
            // Naviga verso la pagina di mappatura
            var mapPage = new MapPage(_usbService);
            Navigation.PushAsync(mapPage);
        }

        private void OnSRSPageClicked(object sender, EventArgs e)
        {
            // Naviga verso la pagina dei tempi SRS
            var srsPage = new SRStimePage(_usbService);
            Navigation.PushAsync(srsPage);
        }

        /// <summary>
        /// The application context lets the toast show without an Activity reference.
        /// </summary>
        static void ShowMessage(string msg)
        {
            // Se context è Application:
            var context = global::Android.App.Application.Context;
            // Mostra il Toast
            Toast.MakeText(context, msg, ToastLength.Short)?.Show();
        }

    }
    public class ValueToColorConverter : IValueConverter
    {
        /// <summary>
        /// For 1, normalized is 0, giving (0,255,0). For 128, it is 0.5, giving (255,255,0). For
        /// 255, it is 1, giving (255,0,0).
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Valori attesi da 1 a 255:
            // 1 = verde, 127 = giallo, 255 = rosso
            if (value is int intValue)
            {
                // Normalizza in un intervallo 0.0 - 1.0
                double normalized = (intValue - 1) / (255.0 - 1.0);

                // Rosso sale da 0 a 255 fino a normalized=0.5, poi resta a 255
                int red = (int)(Math.Min(2.0 * normalized, 1.0) * 255);

                // Verde resta a 255 fino a 0.5 poi decresce fino a 0 a normalized=1
                int green = (int)((normalized < 0.5 ? 1.0 : 2.0 - 2.0 * normalized) * 255);

                // Blu sempre a 0
                int blue = 0;

                return Color.FromRgb(red, green, blue);
            }

            // In caso il valore non sia un int valido, restituiamo un colore trasparente
            return Colors.Transparent;
        }

        /// <summary>
        /// Use only in one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // La conversione inversa non è supportata
            throw new NotSupportedException();
        }
    }

}
