using Android.Speech.Tts;

namespace CoSApp
{ 
    public static class AndroidSpeak
    {
        private static TextToSpeech tts;
        /// <summary>
        /// What is asked while the engine starts; null once OnInit has said it is ready.
        /// </summary>
        private static List<Action>? waiting;

        /// <summary>
        /// Rate and pitch are set on the shared engine on every call. QueueMode.Add queues text
        /// behind speech still playing.
        /// </summary>
        public static void Speak(string text, float speed = 1.5f, float pitch = 1.0f)
        {
            if (tts == null)
            {
                // The engine starts asynchronously and drops what it is given before then.
                waiting = new List<Action>();
                tts = new TextToSpeech(Android.App.Application.Context, new InitListener());
            }
            if (waiting != null)
            {
                waiting.Add(() => Speak(text, speed, pitch));
                return;
            }

            tts.SetSpeechRate(speed);   // <--- CONTROLLO VELOCITÀ
            tts.SetPitch(pitch);        // opzionale
            tts.Speak(text, QueueMode.Add, null, null);
        }

        private class InitListener : Java.Lang.Object, TextToSpeech.IOnInitListener
        {
            public void OnInit(OperationResult status)
            {
                var texts = waiting;
                waiting = null;
                texts?.ForEach(speak => speak());
            }
        }

    }
}
