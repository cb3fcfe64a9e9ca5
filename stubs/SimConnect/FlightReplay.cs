// Stand-in for the simulator: the recorded flight that the SimConnect stand-in replays.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>
    /// A CSV recording: the header is "t" (seconds since the data request) and then simvar names;
    /// each later line is a keyframe. A column the file lacks reads as 0 or "".
    /// </summary>
    internal sealed class FlightReplay
    {
        private readonly Dictionary<string, int> _columns;
        private readonly double[] _times;
        private readonly string[][] _rows;

        private FlightReplay(Dictionary<string, int> columns, double[] times, string[][] rows)
        {
            _columns = columns;
            _times = times;
            _rows = rows;
        }

        public double Duration => _times.Length == 0 ? 0 : _times[_times.Length - 1];

        public static FlightReplay Load(string path)
        {
            var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            var header = lines[0].Split(',').Select(h => h.Trim()).ToArray();
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++)
                columns[header[i]] = i;

            var rows = lines.Skip(1).Select(l => l.Split(',').Select(v => v.Trim()).ToArray()).ToArray();
            var times = rows.Select(r => double.Parse(r[columns["t"]], CultureInfo.InvariantCulture)).ToArray();
            return new FlightReplay(columns, times, rows);
        }

        /// <summary>
        /// Linear between the keyframes around the time; held at the first and last keyframe.
        /// </summary>
        public double Interpolate(string name, double seconds)
        {
            if (!_columns.TryGetValue(name, out int column) || _rows.Length == 0)
                return 0;

            int index = IndexAtOrBefore(seconds);
            double from = Parse(_rows[index][column]);
            if (index + 1 >= _rows.Length || seconds <= _times[index])
                return from;

            double to = Parse(_rows[index + 1][column]);
            double fraction = (seconds - _times[index]) / (_times[index + 1] - _times[index]);
            return from + (to - from) * fraction;
        }

        /// <summary>
        /// The value of the keyframe at or before the time.
        /// </summary>
        public string Step(string name, double seconds)
        {
            if (!_columns.TryGetValue(name, out int column) || _rows.Length == 0)
                return "";

            var row = _rows[IndexAtOrBefore(seconds)];
            return column < row.Length ? row[column] : "";
        }

        private int IndexAtOrBefore(double seconds)
        {
            int index = 0;
            while (index + 1 < _times.Length && _times[index + 1] <= seconds)
                index++;
            return index;
        }

        private static double Parse(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;
        }
    }
}
