using System.Security.Cryptography;
using System.Windows.Forms;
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
}
