namespace MSFS2024_VIP
{
    /// <summary>
    /// Preflight comes first, so a field of this type starts there.
    /// </summary>
    public enum FlightPhaseType
    {
        Preflight,
        Taxi,
        Takeoff,
        Climb,
        Cruise,
        Descent,
        Approach,
        Landing
    }
}
