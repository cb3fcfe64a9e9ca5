/*
 * Keeps a flat key=value text file, state.txt in the base directory, holding the latest value seen
 * for each key. Every write reads the file, merges the new pairs over it and rewrites it in sorted
 * order with a fresh "updated" line, so the file never keeps a history. One lock serializes reads
 * and writes, and any I/O error is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MSFS2024_VIP
{
    public static class AppStateLogger
    {
        private static readonly object _sync = new object();
        /// <summary>
        /// The file sits beside the executable, not under ApplicationData.
        /// </summary>
        private static readonly string StatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.txt");

        public static void WriteState(IDictionary<string, string> values)
        {
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StatePath));

                    // Keys are case-insensitive, so "Profile_Id" and "profile_id" end up as one
                    // entry.
                    var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (File.Exists(StatePath))
                    {
                        string[] existing = File.ReadAllLines(StatePath, Encoding.UTF8);
                        foreach (string rawLine in existing)
                        {
                            string line = rawLine ?? "";
                            int idx = line.IndexOf('=');
                            // Lines with no '=' or a leading '=' are skipped. Splitting at the
                            // first '=' lets values contain '=' themselves.
                            if (idx <= 0) continue;

                            string key = line.Substring(0, idx).Trim();
                            string value = line.Substring(idx + 1).Trim();
                            if (!string.IsNullOrWhiteSpace(key))
                                merged[key] = value;
                        }
                    }

                    var sb = new StringBuilder();
                    // The timestamp is always the first line. The older "updated" entry read back
                    // from the file is skipped below so it does not appear twice.
                    sb.AppendLine("updated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    if (values != null)
                    {
                        foreach (var kv in values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            if (string.IsNullOrWhiteSpace(kv.Key))
                                continue;

                            merged[kv.Key] = kv.Value ?? "";
                        }
                    }

                    foreach (var kv in merged.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        if (string.Equals(kv.Key, "updated", StringComparison.OrdinalIgnoreCase))
                            continue;
                        sb.AppendLine(kv.Key + "=" + kv.Value);
                    }

                    // The whole file is rewritten. If this fails, the catch leaves whatever was
                    // there before.
                    File.WriteAllText(StatePath, sb.ToString(), Encoding.UTF8);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Parses the file the same way as WriteState. A missing or unreadable file gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, string> ReadState()
        {
            lock (_sync)
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (!File.Exists(StatePath))
                        return result;

                    string[] lines = File.ReadAllLines(StatePath, Encoding.UTF8);
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine ?? "";
                        int idx = line.IndexOf('=');
                        if (idx <= 0) continue;

                        string key = line.Substring(0, idx).Trim();
                        string value = line.Substring(idx + 1).Trim();
                        if (!string.IsNullOrWhiteSpace(key))
                            result[key] = value;
                    }
                }
                catch
                {
                }
                return result;
            }
        }

        public static void WriteSingle(string key, string value)
        {
            WriteState(new Dictionary<string, string>
            {
                { key, value }
            });
        }

        /// <summary>
        /// Adds a "section" key set to the title. An item with the key "section" replaces it, and
        /// among duplicate item keys the last one wins.
        /// </summary>
        public static void AppendSnapshot(string title, params KeyValuePair<string, string>[] items)
        {
            var values = new Dictionary<string, string>
            {
                { "section", title ?? "" }
            };

            if (items != null)
            {
                foreach (var item in items)
                    values[item.Key] = item.Value;
            }

            WriteState(values);
        }
    }
}
