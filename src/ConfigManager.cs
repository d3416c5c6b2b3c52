/*
 * Holds plain data types for lap timing and XML-saved settings, an observable row for one track
 * sector, and a static manager that keeps the settings in config.xml under the app data directory.
 * LoadConfig starts from built-in defaults, logs whether the file exists and can be opened, then
 * writes the defaults if the file is missing or reads it with XmlSerializer. Any load failure is
 * logged and the defaults are returned. SaveConfig overwrites the file and reports success as a
 * bool instead of throwing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Microsoft.Maui.Storage;

namespace CoSApp
{

    public class LapTiming
    {
        public int Laps { get; set; } = 0;
        public double Timems { get; set; } = 0;
        public double Best { get; set; } = 0;
        public double Last { get; set; } = 0;

    }

    public class Settings
    {
        public int MinTime { get; set; }

        /// <summary>
        /// Serialized as a TMax element holding one Value child per entry; TMid below follows the
        /// same pattern.
        /// </summary>
        [XmlArray("TMax")]
        [XmlArrayItem("Value")]
        public List<long> TMax { get; set; } = new List<long>();

        [XmlArray("TMid")]
        [XmlArrayItem("Value")]
        public List<long> TMid { get; set; } = new List<long>();
        public int pathPoints { get; set; }
        public int Tolerance { get; set; }
    }

    // ========== SectorsTrack ==========
    
    public class SectorsTrack : INotifyPropertyChanged
    {
        private string _sectName = "";
        /// <summary>
        /// Each setter in this class raises PropertyChanged even when the new value equals the old
        /// one, so bound views refresh on every assignment.
        /// </summary>
        public string SectName
        {
            get => _sectName;
            set { _sectName = value; OnPropertyChanged(nameof(SectName)); }
        }

        private long _min;
        public long Min
        {
            get => _min;
            set { _min = value; OnPropertyChanged(nameof(Min)); }
        }

        private long _new;
        public long New
        {
            get => _new;
            set { _new = value; OnPropertyChanged(nameof(New)); }
        }

        private long _max;
        public long Max
        {
            get => _max;
            set { _max = value; OnPropertyChanged(nameof(Max)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    // gestione file 
     
    public static class ConfigManager
    {
        /// <summary>
        /// Rebuilt on each access, so SaveConfig and LoadConfig always target the same app data
        /// file.
        /// </summary>
        private static string ConfigPath => Path.Combine(FileSystem.AppDataDirectory, "config.xml");

        /// <summary>
        /// Errors are only written to the console; callers must check the returned bool to know
        /// whether the write happened.
        /// </summary>
        public static bool SaveConfig(Settings cfg)
        {
            try
            {
                // File.Create creates or truncates, so each save fully replaces the previous
                // contents.
                using var fs = File.Create(ConfigPath);
                var serializer = new XmlSerializer(typeof(Settings));
                serializer.Serialize(fs, cfg);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore durante il salvataggio: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Never throws for a missing or unreadable file. The fallback has two zero entries in each
        /// timing list, MinTime 9000, pathPoints 2 and Tolerance left at 0.
        /// </summary>
        public static Settings LoadConfig()
        {
            // Default se il file non esiste o se fallisce
            var defaultConfig = new Settings
            {
                MinTime = 9000,
                TMax = new List<long> { 0, 0 },
                TMid = new List<long> { 0, 0 },
                pathPoints = 2
            };

            Console.WriteLine($"File esiste? {File.Exists(ConfigPath)}, path={ConfigPath}");
            // This first open is diagnostic only; a failure here is logged and loading still
            // continues.
            try
            {
                using (var fx = File.OpenRead(ConfigPath))
                {
                    Console.WriteLine($"Stream aperto correttamente, length={fx.Length}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore apertura file: " + ex.Message);
            }

            try
            {
                // Se non esiste, crealo con default e ritorna default
                if (!File.Exists(ConfigPath))
                {
                    // The save result is ignored, so the defaults are returned even if the file
                    // could not be written.
                    SaveConfig(defaultConfig);
                    return defaultConfig;
                }

                using var fs = File.OpenRead(ConfigPath);
                var serializer = new XmlSerializer(typeof(Settings));
                // A result that is not a Settings falls through to the default return below.
                if (serializer.Deserialize(fs) is Settings cfg)
                    return cfg;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore durante il caricamento: " + ex.Message);
                // XmlSerializer reports XML errors wrapped in an InvalidOperationException, so the
                // inner exception carries the detail.
                if (ex.InnerException != null)
                    Console.WriteLine($"Inner: {ex.InnerException}");
            }

            return defaultConfig;
        }
    }


}
