/*
 * Describes one random event: its sound file, the flight phases it may occur in, and its odds
 * values, with AllowedPhases starting as an empty array rather than null.
 */
using System;

namespace MSFS2024_VIP
{
    public class RandomEvent
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string SoundFile { get; set; } = "";
        public FlightPhaseType[] AllowedPhases { get; set; } = Array.Empty<FlightPhaseType>();
        public double Probability { get; set; }
        public int Chance { get; set; }
    }
}
