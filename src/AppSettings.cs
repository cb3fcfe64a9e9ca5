using System;
using System.IO;
using Newtonsoft.Json;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Initializer values are the defaults for a fresh settings object.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Master volume percent. AudioService clamps it to 0..100, so 150 plays as 100.
        /// </summary>
        public int Volume { get; set; } = 80;
        public bool EnableRandomEvents { get; set; } = true;
        public string MissionType { get; set; } = "VIP";
        public int RemainingLicenseLaunches { get; set; } = 5;
        public string LicenseType { get; set; } = "demo";
        public string LicenseKey { get; set; } = "";
        public string BoundHardwareFingerprint { get; set; } = "";
        public string LicenseHardwareFingerprint { get; set; } = "";
        public string LicenseStateSignature { get; set; } = "";
        public string LicenseServerUrl { get; set; } = "https://YOUR_PROJECT_REF.supabase.co";
        public string LicenseServerAnonKey { get; set; } = "YOUR_SUPABASE_ANON_KEY";
        public string UpdateManifestUrl { get; set; } = "https://storage.yandexcloud.net/YOUR_BUCKET/version.json";
    }

    /// <summary>
    /// Keeps the one AppSettings of the program in settings.json, in the MSFS2024_VIP folder under
    /// ApplicationData. The file is read on first use; a missing or unreadable file gives fresh
    /// defaults.
    /// </summary>
    public static class SettingsManager
    {
        private static readonly object _sync = new object();
        private static AppSettings _settings;

        public static AppSettings Settings
        {
            get
            {
                lock (_sync)
                    return _settings ??= Load();
            }
        }

        /// <summary>
        /// Writes every field, so the licence signature computed over them can be checked on the
        /// next start.
        /// </summary>
        public static void Save()
        {
            lock (_sync)
            {
                string path = GetSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
        }

        private static AppSettings Load()
        {
            try
            {
                string path = GetSettingsPath();
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
            catch
            {
                // An unreadable file counts as missing.
            }

            return new AppSettings();
        }

        private static string GetSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MSFS2024_VIP",
                "settings.json");
        }
    }
}
