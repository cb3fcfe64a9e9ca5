/*
 * Feeds FlightPhaseManager hand-made AircraftData samples and records each PhaseChanged event. The
 * tests check the start-up gate, the phases that follow the samples, and the timed confirmation of
 * a climb. The confirmation runs on wall-clock time, so these tests sleep for real seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class FlightPhaseTests : IsolatedTest
{
    private readonly FlightPhaseManager _manager = new FlightPhaseManager();
    private readonly List<FlightPhaseType> _raised = new List<FlightPhaseType>();

    public FlightPhaseTests()
    {
        _manager.PhaseChanged += _raised.Add;
    }

    /// <summary>
    /// Moves the recorded start time nine seconds back, past the eight-second gate, so samples are
    /// acted on at once.
    /// </summary>
    private void PassStartGate() => SetField(_manager, "_programStartTime", DateTime.Now.AddSeconds(-9));

    /// <summary>
    /// PlaneAltitude is kept 600 ft above the height above ground, so the two altitudes stay
    /// consistent in every sample.
    /// </summary>
    private FlightPhaseType Feed(bool onGround, double groundSpeed, double agl = 0, double verticalSpeed = 0)
    {
        _manager.Update(new AircraftData
        {
            OnGround = onGround,
            GroundSpeed = groundSpeed,
            AltitudeAboveGround = agl,
            PlaneAltitude = agl + 600,
            VerticalSpeed = verticalSpeed
        });
        return _manager.CurrentPhase;
    }

    [Fact]
    public void NothingHappensInTheFirstEightSeconds()
    {
        Assert.Equal(FlightPhaseType.Preflight, Feed(true, 20));
        Assert.Empty(_raised);
    }

    [Fact]
    public void PhasesFollowTheSamplesAndAreRaisedOnChangeOnly()
    {
        PassStartGate();

        // Ground speed 1 stays Preflight, 2 gives Taxi, 39 stays Taxi and 40 gives Takeoff, so
        // each threshold lies between those pairs of values.
        Assert.Equal(FlightPhaseType.Preflight, Feed(true, 1));
        Assert.Equal(FlightPhaseType.Taxi, Feed(true, 2));
        Assert.Equal(FlightPhaseType.Taxi, Feed(true, 39));
        Assert.Equal(FlightPhaseType.Takeoff, Feed(true, 40));
        Assert.Equal(FlightPhaseType.Approach, Feed(false, 140, agl: 900, verticalSpeed: -700));

        // Above 1000 ft a climb is taken only after six seconds of steady climbing.
        Assert.Equal(FlightPhaseType.Approach, Feed(false, 200, agl: 3000, verticalSpeed: 1500));
        // At 3 s after the first climbing sample the climb is not yet taken. At 6.1 s it is.
        Thread.Sleep(3000);
        Assert.Equal(FlightPhaseType.Approach, Feed(false, 200, agl: 3100, verticalSpeed: 1500));
        Thread.Sleep(3100);
        Assert.Equal(FlightPhaseType.Climb, Feed(false, 200, agl: 3200, verticalSpeed: 1500));

        Assert.Equal(new List<FlightPhaseType> { FlightPhaseType.Taxi, FlightPhaseType.Takeoff, FlightPhaseType.Approach, FlightPhaseType.Climb }, _raised);

        _manager.ResetToPreflight();
        Assert.Equal(FlightPhaseType.Preflight, _manager.CurrentPhase);
        // Resetting raises the event as well, so the last recorded phase is Preflight.
        Assert.Equal(FlightPhaseType.Preflight, _raised[_raised.Count - 1]);
    }

    [Fact]
    public void ABreakInTheClimbRestartsTheConfirmation()
    {
        PassStartGate();
        Feed(false, 200, agl: 3000, verticalSpeed: 1500);
        Thread.Sleep(3100);
        // The 500 ft/min sample breaks the climb. The final sample, 6.2 s after the first but only
        // 3.1 s after the break, is therefore not confirmed.
        Feed(false, 200, agl: 3000, verticalSpeed: 500);
        Thread.Sleep(3100);

        Assert.Equal(FlightPhaseType.Preflight, Feed(false, 200, agl: 3100, verticalSpeed: 1500));
        Assert.Empty(_raised);
    }
}
