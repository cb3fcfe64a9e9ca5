/*
 * Checks for an update only when UpdateManifestUrl is set and differs from the AppSettings
 * default. TryCheckForUpdates returns at once and leaves the work to a background thread. That
 * thread downloads and compares the manifest in FetchNewerManifest and, if a newer version is
 * offered, queues OfferDownload on the owner form's UI thread, which asks the user and opens the
 * manifest's url.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Looks for a newer version in the manifest at UpdateManifestUrl, a JSON object
    /// {"version": "x.y.z", "url": "…"}, and offers its download page. Failures are logged and
    /// never reach start-up.
    /// </summary>
    public static class UpdateService
    {
        public static void TryCheckForUpdates(Form owner)
        {
            var manifestUrl = SettingsManager.Settings.UpdateManifestUrl;
            // A URL equal to the value of a freshly constructed AppSettings counts as not
            // configured, so no request is made.
            if (string.IsNullOrWhiteSpace(manifestUrl) || manifestUrl == new AppSettings().UpdateManifestUrl)
                return;

            // A background thread keeps a slow or failing download away from the UI, and it does
            // not keep the process alive at exit.
            new Thread(() =>
            {
                try
                {
                    var manifest = FetchNewerManifest(manifestUrl);
                    if (manifest == null)
                        return;

                    // The question is queued onto the owner's UI thread, because a dialog owned by
                    // the form must run there.
                    owner.BeginInvoke(new Action(() => OfferDownload(owner, manifest)));
                }
                catch (Exception ex)
                {
                    AppLogger.Log("UpdateService", "Update check error: " + ex.Message);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns the manifest when its version is newer than this program's, else null.
        /// </summary>
        internal static JObject FetchNewerManifest(string manifestUrl)
        {
            string json;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                json = client.DownloadString(manifestUrl);

            var manifest = JObject.Parse(json);
            var current = typeof(UpdateService).Assembly.GetName().Version;
            return Version.TryParse((string)manifest["version"], out var offered) && offered > current ? manifest : null;
        }

        private static void OfferDownload(Form owner, JObject manifest)
        {
            try
            {
                var answer = MessageBox.Show(owner,
                    "Доступна новая версия " + manifest["version"] + ". Открыть страницу загрузки?",
                    "Обновление",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (answer == DialogResult.Yes)
                    Process.Start((string)manifest["url"]);
            }
            catch (Exception ex)
            {
                AppLogger.Log("UpdateService", "Update download error: " + ex.Message);
            }
        }
    }
}
