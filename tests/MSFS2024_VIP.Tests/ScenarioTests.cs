/*
 * Tests the timed scenario managers: the order of coffee-thought clips, the random event that
 * rolls only in cruise, cancelling the systems check, and the VIP event. FixedRandom replaces each
 * manager's private _random, so every timer has a known delay and every roll succeeds. WaitFor
 * polls until a condition holds or the timeout passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class ScenarioTests : IsolatedTest
{
    /// <summary>
    /// Draws a fixed delay for every timer and always hits the probability roll.
    /// </summary>
    private sealed class FixedRandom : Random
    {
        private readonly int _delayMs;
        public FixedRandom(int delayMs) => _delayMs = delayMs;
        /// <summary>
        /// The range is ignored, so a value such as 50 becomes every timer's delay in milliseconds.
        /// </summary>
        public override int Next(int minValue, int maxValue) => _delayMs;
        public override int Next(int maxValue) => 0;
        public override double NextDouble() => 0.0;
    }

    /// <summary>
    /// Polls every 20 ms and returns quietly on timeout. The asserts that follow report the
    /// failure.
    /// </summary>
    private static void WaitFor(Func<bool> done, int timeoutMs = 3000)
    {
        for (int waited = 0; !done() && waited < timeoutMs; waited += 20)
            Thread.Sleep(20);
    }

    [Fact]
    public void CoffeeThoughtsPlayEachClipOnceBeforeAnyRepeats()
    {
        var manager = new CoffeeThoughtManager();
        // Four plays cover all four clips in some order. A fifth play must repeat one of them.
        var firstRound = Enumerable.Range(0, 4).Select(_ => manager.PlayNextBlocking(0.5f)).ToList();

        Assert.Equal(new[] { "AICofe.ogg", "AIquietly.ogg", "AIthought.ogg", "AIthoughts.ogg" }, firstRound.OrderBy(f => f, StringComparer.Ordinal));
        Assert.Contains(manager.PlayNextBlocking(0.5f), firstRound);
    }

    [Fact]
    public void RandomEventRollsOnceAndOnlyInCruise()
    {
        var manager = new RandomEventsManager();
        SetField(manager, "_random", new FixedRandom(50));
        var triggered = new ConcurrentQueue<RandomEvent>();
        manager.EventTriggered += triggered.Enqueue;

        // Enabling events before any cruise phase schedules no roll.
        manager.EnableEvents();
        Thread.Sleep(300);
        Assert.Empty(triggered);

        // Once in cruise, enabling rolls once after the 50 ms delay.
        manager.OnPhaseChanged(FlightPhaseType.Climb);
        manager.OnPhaseChanged(FlightPhaseType.Cruise);
        manager.EnableEvents();
        WaitFor(() => triggered.Count > 0);
        Assert.Single(triggered);
        Assert.Contains(triggered.Single().SoundFile, new[] { "event1.wav", "event2.wav" });

        // A second cruise in the same run gives no new roll.
        manager.OnPhaseChanged(FlightPhaseType.Descent);
        manager.OnPhaseChanged(FlightPhaseType.Cruise);
        manager.EnableEvents();
        Thread.Sleep(300);
        Assert.Single(triggered);
    }

    [Fact]
    public void LeavingCruiseCancelsAPendingRoll()
    {
        var manager = new RandomEventsManager();
        SetField(manager, "_random", new FixedRandom(400));
        var triggered = new ConcurrentQueue<RandomEvent>();
        manager.EventTriggered += triggered.Enqueue;

        // With a 400 ms delay, leaving cruise before the roll runs cancels it, and 700 ms then
        // passes with no event.
        manager.OnPhaseChanged(FlightPhaseType.Cruise);
        manager.EnableEvents();
        manager.OnPhaseChanged(FlightPhaseType.Descent);
        manager.OnPhaseChanged(FlightPhaseType.Cruise);
        Thread.Sleep(700);
        Assert.Empty(triggered);

        // The cancelled roll did not count: the next cruise may still roll.
        manager.EnableEvents();
        WaitFor(() => triggered.Count > 0);
        Assert.Single(triggered);
    }

    [Fact]
    public void SystemsCheckCompletesWithTheCallbackUnlessCancelled()
    {
        var data = new AircraftData { OnGround = true, EngineRunning = true, FuelPercent = 75 };
        bool completed = false;
        SystemsChecker.PerformCheck(data, () => completed = true);
        Assert.True(completed);

        bool cancelledCompleted = false;
        // PerformCheck blocks, so it runs on its own thread. Cancelling after 200 ms must end it
        // within 500 ms without calling the callback.
        var check = new Thread(() => SystemsChecker.PerformCheck(data, () => cancelledCompleted = true));
        check.Start();
        Thread.Sleep(200);
        SystemsChecker.Cancel();
        Assert.True(check.Join(500));
        Assert.False(cancelledCompleted);
    }

    [Fact]
    public void VipEventPlaysOneCommanderClipAndStopCancelsIt()
    {
        var manager = new VipEventManager();
        SetField(manager, "_random", new FixedRandom(400));
        var order = new ConcurrentQueue<string>();
        manager.PlaybackStateChanged += playing => order.Enqueue(playing ? "playing" : "stopped");
        manager.EventPlayed += () => order.Enqueue("played");

        // Stopping right after starting cancels the event within its 400 ms delay, so nothing is
        // raised.
        manager.Start();
        manager.Stop();
        Thread.Sleep(700);
        Assert.Empty(order);

        manager.Start();
        WaitFor(() => order.Count == 3);
        // A played event raises playing, then stopped, then played.
        Assert.Equal(new[] { "playing", "stopped", "played" }, order);
    }
}
