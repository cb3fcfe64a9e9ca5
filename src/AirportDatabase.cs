/*
 * Looks up fixed latitude and longitude pairs for a small built-in set of airports by ICAO code.
 */
using System;
using System.Collections.Generic;

namespace MSFS2024_VIP
{
    public static class AirportDatabase
    {
        /// <summary>
        /// The comparer ignores case, so a key lookup matches regardless of letter case.
        /// </summary>
        private static readonly Dictionary<string, (double Lat, double Lon)> Airports = new Dictionary<string, (double Lat, double Lon)>(StringComparer.OrdinalIgnoreCase)
        {
            { "KSFO", (37.61880560, -122.37541670) },
            { "KLAS", (36.08005600, -115.15225000) },
            { "PANC", (61.17432000, -149.99619000) },
            { "CZST", (55.93541000, -129.98279000) },
            { "UUEE", (55.97259900, 37.41460000) },
            { "UUWW", (55.59149900, 37.26150100) },
            { "UUDD", (55.40879800, 37.90630000) },
            { "ULLI", (59.80030000, 30.26250000) }
        };

        /// <summary>
        /// Trims and upper-cases the code before lookup. On a miss or a blank input it returns
        /// false and leaves both outputs at 0.
        /// </summary>
        public static bool TryGetAirportCoordinates(string icao, out double lat, out double lon)
        {
            lat = 0;
            lon = 0;
            if (string.IsNullOrWhiteSpace(icao))
                return false;

            string key = icao.Trim().ToUpperInvariant();
            if (Airports.TryGetValue(key, out var coord))
            {
                lat = coord.Lat;
                lon = coord.Lon;
                return true;
            }

            return false;
        }
    }
}
