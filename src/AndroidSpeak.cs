using Android.Hardware.Biometrics;
using Android.Provider;
using Android.Speech.Tts;
using Java.Lang;
using Microsoft.Maui.Storage;

namespace CoSApp
{ 
    public static class AndroidSpeak
    {
        private static TextToSpeech tts;

        /// <summary>
        /// Rate and pitch are set on the shared engine on every call. QueueMode.Add queues text
        /// behind speech still playing.
        /// </summary>
        public static void Speak(string text, float speed = 1.5f, float pitch = 1.0f)
        {
            if (tts == null)
            {
                tts = new TextToSpeech(Android.App.Application.Context, null);
            }

            tts.SetSpeechRate(speed);   // <--- CONTROLLO VELOCITÀ
            tts.SetPitch(pitch);        // opzionale
            tts.Speak(text, QueueMode.Add, null, null);
        }

    }
}
