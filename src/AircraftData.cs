namespace MSFS2024_VIP
{
    /// <summary>
    /// One SimConnect sample as RealSimConnect hands it on: altitudes in feet, speeds in knots,
    /// vertical speed in feet per minute, angles in degrees, fuel in percent of capacity and the
    /// sim clocks in seconds of the day.
    /// </summary>
    public class AircraftData
    {
        public double PlaneAltitude { get; set; }
        public double GroundSpeed { get; set; }
        public double IndicatedAirspeed { get; set; }
        public double VerticalSpeed { get; set; }
        public bool OnGround { get; set; }
        public bool EngineRunning { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double HeadingDegrees { get; set; }
        public double AltitudeAboveGround { get; set; }
        public bool GearUp { get; set; }
        public double FlapsPercent { get; set; }
        public double Bank { get; set; }
        public double FuelPercent { get; set; }
        public double ZuluTimeSeconds { get; set; }
        public double LocalTimeSeconds { get; set; }
        public double SimulationRate { get; set; }
        public string Title { get; set; } = "";
        public string AtcModel { get; set; } = "";
    }
}
