/*
 * Matches the loaded aircraft to a takeoff-speed profile and builds the speed line shown for it.
 * ResolveForCurrentAircraft joins the aircraft title and ATC model, scans the profiles in
 * AircraftSpeeds.json for the first match, and merges that profile with the fallback for its
 * category. It stores the result in ActiveProfile and records it through AppStateLogger. The JSON
 * is parsed once and cached, and one lock covers resolving, clearing and the first load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Holds one resolved profile. Each speed field is a parsed integer range, and null means no
    /// value came from either the profile or its category fallback.
    /// </summary>
    public sealed class AircraftSpeedProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public int[] V1 { get; set; }
        public int[] VR { get; set; }
        public int[] V2 { get; set; }
        public int[] SafeClimb { get; set; }
        public bool CalloutsEnabled { get; set; }

        /// <summary>
        /// Gives an empty string when callouts are disabled. Otherwise it joins the present ranges
        /// with " | ", so a profile with only V1 and VR yields "V1 130-140 | VR 145".
        /// </summary>
        public string DisplayLine
        {
            get
            {
                if (!CalloutsEnabled)
                    return "";

                var parts = new List<string>();
                if (V1 != null) parts.Add("V1 " + FormatRange(V1));
                if (VR != null) parts.Add("VR " + FormatRange(VR));
                // A V2 range takes this third slot, and the SafeClimb range is used there only
                // when V2 is absent.
                if (V2 != null) parts.Add("V3 " + FormatRange(V2));
                else if (SafeClimb != null) parts.Add("V3 " + FormatRange(SafeClimb));
                return string.Join(" | ", parts);
            }
        }

        /// <summary>
        /// Each callout speed is the first element of its range, not the smallest, and is null for
        /// a missing or empty range.
        /// </summary>
        public int? V1CalloutSpeed => GetLower(V1);
        public int? VRCalloutSpeed => GetLower(VR);
        public int? V2CalloutSpeed => GetLower(V2);
        public int? SafeClimbCalloutSpeed => GetLower(SafeClimb);

        private static int? GetLower(int[] range)
        {
            return range == null || range.Length == 0 ? (int?)null : range[0];
        }

        /// <summary>
        /// Only the first and last elements are shown: [130, 135, 140] becomes "130-140", while
        /// [140] or [140, 140] becomes "140".
        /// </summary>
        private static string FormatRange(int[] range)
        {
            if (range == null || range.Length == 0)
                return "";
            if (range.Length == 1 || range[0] == range[range.Length - 1])
                return range[0].ToString();
            return range[0] + "-" + range[range.Length - 1];
        }
    }

    public static class AircraftSpeedProfileManager
    {
        /// <summary>
        /// Guards ActiveProfile writes and the lazy first load of _database, which runs inside the
        /// same lock through Resolve.
        /// </summary>
        private static readonly object _sync = new object();
        private static JObject _database;
        public static AircraftSpeedProfile ActiveProfile { get; private set; }
        public static string ActiveDisplayLine => ActiveProfile?.DisplayLine ?? "";

        /// <summary>
        /// Replaces ActiveProfile even when nothing matches, so a miss clears any earlier profile.
        /// The state snapshot then records the inputs and the outcome, with empty strings for
        /// missing values.
        /// </summary>
        public static void ResolveForCurrentAircraft(AircraftData data)
        {
            lock (_sync)
            {
                ActiveProfile = Resolve(data.Title, data.AtcModel);
                AppStateLogger.AppendSnapshot("aircraft_speed_profile",
                    new KeyValuePair<string, string>("aircraft_title", data.Title ?? ""),
                    new KeyValuePair<string, string>("aircraft_atc_model", data.AtcModel ?? ""),
                    new KeyValuePair<string, string>("profile_id", ActiveProfile?.Id ?? ""),
                    new KeyValuePair<string, string>("profile_name", ActiveProfile?.Name ?? ""),
                    new KeyValuePair<string, string>("v_speeds", ActiveProfile?.DisplayLine ?? ""));
            }
        }

        public static void Clear()
        {
            lock (_sync)
                ActiveProfile = null;
        }

        private static AircraftSpeedProfile Resolve(string title, string atcModel)
        {
            var db = LoadDatabase();
            if (db == null) return null;

            // Null parts become empty, so a title "Airbus A320neo" with a null model gives "AIRBUS
            // A320NEO ". Two nulls give " ", which the whitespace check rejects.
            var input = (title + " " + atcModel).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(input))
                return null;

            if (!(db["profiles"] is JArray profiles))
                return null;

            // Profiles are tried in file order and the first match wins, so a broad pattern listed
            // early hides more specific ones after it. Entries that are not objects, or that have
            // no "match" array, are skipped.
            foreach (var p in profiles.OfType<JObject>())
            {
                if (!(p["match"] is JArray matches))
                    continue;

                // A profile matches when any of its non-blank patterns, upper-cased, is a
                // substring of the combined input. For example, "A320" matches "AIRBUS A320NEO ".
                if (matches.Select(m => (m?.ToString() ?? "").ToUpperInvariant())
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Any(input.Contains))
                {
                    return BuildProfile(db, p);
                }
            }

            return null;
        }

        private static AircraftSpeedProfile BuildProfile(JObject db, JObject profile)
        {
            var category = Value(profile, "category");
            JObject fallback = null;
            // The fallback is looked up by the exact category string. A profile with no category,
            // or a category missing from "categoryFallbacks", gets no fallback.
            if (db["categoryFallbacks"] is JObject fallbacks && !string.IsNullOrWhiteSpace(category))
                fallback = fallbacks[category] as JObject;

            // Callouts default to on. A calloutsEnabled flag in the category fallback overrides
            // the profile's own flag, which is the reverse of the speed ranges, where the profile
            // wins.
            bool callouts = BoolValue(profile, "calloutsEnabled", true);
            if (fallback != null)
                callouts = BoolValue(fallback, "calloutsEnabled", callouts);

            return new AircraftSpeedProfile
            {
                Id = Value(profile, "id"),
                Name = Value(profile, "name"),
                Category = category,
                CalloutsEnabled = callouts,
                V1 = Range(profile, fallback, "v1"),
                VR = Range(profile, fallback, "vr"),
                V2 = Range(profile, fallback, "v2"),
                SafeClimb = Range(profile, fallback, "safeClimb")
            };
        }

        /// <summary>
        /// Only a successful parse is cached. A missing file returns null and is looked for again
        /// on the next call.
        /// </summary>
        private static JObject LoadDatabase()
        {
            if (_database != null)
                return _database;

            var path = AppAssetService.GetDataPath("AircraftSpeeds.json");
            if (!File.Exists(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AircraftSpeeds.json");
            if (!File.Exists(path))
                return null;

            // Malformed JSON throws from here, out through ResolveForCurrentAircraft, and nothing
            // is cached.
            _database = JObject.Parse(File.ReadAllText(path));
            return _database;
        }

        private static string Value(JObject obj, string key)
        {
            return obj?[key]?.ToString() ?? "";
        }

        private static bool BoolValue(JObject obj, string key, bool defaultValue)
        {
            var token = obj?[key];
            // The token text is parsed, so JSON true/false and the strings "true"/"False" all
            // work. Any other text falls back to the default.
            return token == null ? defaultValue : bool.TryParse(token.ToString(), out bool value) ? value : defaultValue;
        }

        private static int[] Range(JObject profile, JObject fallback, string key)
        {
            // The profile's own range is preferred. The fallback's range is used when the
            // profile's key is missing, null, an empty array, or has no integer items.
            var direct = ParseRange(profile?[key]);
            return direct ?? ParseRange(fallback?[key]);
        }

        private static int[] ParseRange(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (!(token is JArray array) || array.Count == 0)
                return null;

            var values = new List<int>();
            foreach (var item in array)
            {
                // Items that do not parse as integers are dropped: [130, "x", 140.5, 150] yields
                // [130, 150], and an array with no usable items counts as absent.
                if (int.TryParse(item.ToString(), out int value))
                    values.Add(value);
            }

            return values.Count == 0 ? null : values.ToArray();
        }
    }
}
