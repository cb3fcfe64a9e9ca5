/*
 * Writes selected log messages to Trace with a local time stamp and source tag, and drops all
 * others.
 */
using System;
using System.Diagnostics;

namespace MSFS2024_VIP
{
    public static class AppLogger
    {
        public static void Log(string source, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Blank messages and messages that fail the importance filter are dropped silently.
            if (!IsImportant(source, message))
                return;

            string line = string.Format("{0:HH:mm:ss.fff} [{1}] {2}",
                DateTime.Now,
                string.IsNullOrWhiteSpace(source) ? "App" : source,
                message);

            Trace.WriteLine(line);
        }

        /// <summary>
        /// All tests are lower-cased substring checks, so short fragments also match inside longer
        /// words.
        /// </summary>
        private static bool IsImportant(string source, string message)
        {
            string src = (source ?? "").ToLowerInvariant();
            string msg = (message ?? "").ToLowerInvariant();

            // Error and critical messages pass from any source, including the Cyrillic fragment
            // here.
            if (msg.Contains("error") || msg.Contains("ошиб") || msg.Contains("critical"))
                return true;

            if (src.Contains("vipeventmanager") || src.Contains("realsimconnect"))
                return true;

            // Messages that name particular mission stages or sound files pass from any source.
            if (msg.Contains("start systems check") ||
                msg.Contains("systems check complete") ||
                msg.Contains("flight plan") ||
                msg.Contains("vip event") ||
                msg.Contains("сто") ||
                msg.Contains("проверка ла") ||
                msg.Contains("readyloading") ||
                msg.Contains("report.ogg") ||
                msg.Contains("viploading") ||
                msg.Contains("pasonboard") ||
                msg.Contains("workingheight") ||
                msg.Contains("decline.ogg") ||
                msg.Contains("echelon.ogg") ||
                msg.Contains("go fl100") ||
                msg.Contains("down fl100") ||
                msg.Contains("speedup.wav") ||
                msg.Contains("pasout.ogg"))
            {
                return true;
            }

            return false;
        }
    }
}
