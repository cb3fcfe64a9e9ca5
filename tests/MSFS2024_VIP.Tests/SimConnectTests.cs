/*
 * Runs the SimConnect wrapper against a recorded flight chosen through environment variables, and
 * pumps its message loop until the expected state appears. Flight plans are written as small .pln
 * files from one template, then handed over by path or left in the custom-flight folder. The tests
 * check plan parsing, caching across sessions and the on-disk search. The wrapper is static, so
 * events, state and the last plan carry between calls within one test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class SimConnectTests : IsolatedTest
{
    /// <summary>
    /// {0} is the cruise altitude text, so one template covers the "FL350", "350" and
    /// "12000.000000" forms the tests feed in.
    /// </summary>
    private const string PlanTemplate =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SimBase.Document><FlightPlan.FlightPlan>" +
        "<CruisingAlt>{0}</CruisingAlt><DepartureID>UUEE</DepartureID><DestinationID>ULLI</DestinationID>" +
        "<DepartureDetails><RunwayNumberFP>27</RunwayNumberFP><RunwayDesignatorFP>LEFT</RunwayDesignatorFP></DepartureDetails>" +
        "<ArrivalDetails><RunwayNumberFP>10</RunwayNumberFP></ArrivalDetails>" +
        "</FlightPlan.FlightPlan></SimBase.Document>";

    private static void ConnectToReplay(string flightPlanPath = null)
    {
        Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", Path.Combine(StubsDir, "flight.csv"));
        // A null path removes the variable, so calling without a plan leaves the wrapper no plan
        // path to read.
        Environment.SetEnvironmentVariable("SIMCONNECT_FLIGHTPLAN", flightPlanPath);
        Assert.True(RealSimConnect.Connect(IntPtr.Zero));
    }

    /// <summary>
    /// MainForm's 100 ms timer, faster.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        // Waits at most 5 s, calling ReceiveMessages every 20 ms; it returns quietly on timeout,
        // so the assertions after it report the failure.
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000)
        {
            RealSimConnect.ReceiveMessages();
            Thread.Sleep(20);
        }
    }

    private static string WritePlan(string directory, string fileName, string cruise)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, fileName);
        File.WriteAllText(path, string.Format(PlanTemplate, cruise));
        return path;
    }

    [Fact]
    public void ReplayFeedsTheAircraftDataUntilTheSimIsInFlight()
    {
        int updates = 0;
        Action<AircraftData> counter = _ => updates++;
        // The handler is removed in finally, so the static event stops counting once this test
        // ends, even if connecting throws.
        RealSimConnect.AircraftDataUpdated += counter;
        try
        {
            ConnectToReplay();
            PumpUntil(() => RealSimConnect.CurrentSimState == RealSimConnect.SimState.InFlight);
        }
        finally
        {
            RealSimConnect.AircraftDataUpdated -= counter;
        }

        Assert.True(RealSimConnect.IsConnected);
        Assert.True(RealSimConnect.HasZuluTime);
        Assert.Equal(RealSimConnect.SimState.InFlight, RealSimConnect.CurrentSimState);
        Assert.True(updates >= 5);
        var data = RealSimConnect.LastData;
        Assert.Equal("Airbus A320neo FlyByWire", data.Title);
        Assert.Equal("A20N", data.AtcModel);
        Assert.Equal(630, data.PlaneAltitude, 3);
        Assert.True(data.OnGround);
        Assert.True(data.EngineRunning);
        Assert.False(data.GearUp);
        Assert.Equal(75, data.FuelPercent, 1);
        // 36000 s is 10:00:00 Zulu, and local time sits 10800 s, three hours, ahead of it.
        Assert.InRange(data.ZuluTimeSeconds, 36000, 36010);
        Assert.Equal(data.ZuluTimeSeconds + 10800, data.LocalTimeSeconds, 3);
    }

    [Fact]
    public void ConnectWithoutSimulatorFails()
    {
        // This test sets no replay file itself and expects Connect to fail and leave the state at
        // NoConnection.
        Assert.False(RealSimConnect.Connect(IntPtr.Zero));
        Assert.False(RealSimConnect.IsConnected);
        Assert.Equal(RealSimConnect.SimState.NoConnection, RealSimConnect.CurrentSimState);
    }

    [Fact]
    public void FlightPlanFromTheSimulatorsAnswerThenFromTheCache()
    {
        string planPath = WritePlan(ConfigHome, "answer.pln", "FL350");
        ConnectToReplay(planPath);
        PumpUntil(() => RealSimConnect.IsConnected);
        RealSimConnect.RequestFlightPlanRefresh();
        // A non-zero cruise altitude marks the refreshed plan as parsed.
        PumpUntil(() => RealSimConnect.LastFlightPlan.CruiseAltitudeFeet > 0);

        var plan = RealSimConnect.LastFlightPlan;
        Assert.Equal(planPath, plan.SourcePath);
        Assert.Equal("UUEE", plan.DepartureIcao);
        Assert.Equal("ULLI", plan.ArrivalIcao);
        // Runway number 27 with designator LEFT becomes "27L"; the arrival has only a number and
        // stays "10".
        Assert.Equal("27L", plan.DepartureRunway);
        Assert.Equal("10", plan.ArrivalRunway);
        Assert.Equal(35000, plan.CruiseAltitudeFeet);
        // The plan file holds no coordinates, so these ULLI values come from the code under test,
        // not from the file.
        Assert.Equal(59.8003, plan.ArrivalLat, 4);
        Assert.Equal(30.2625, plan.ArrivalLon, 4);

        // A new session restores the plan that state.txt kept.
        File.Delete(planPath);
        // ConnectToReplay with no argument clears the plan variable, and the file is gone, so the
        // plan cannot be read from it again.
        RealSimConnect.Disconnect();
        ConnectToReplay();
        PumpUntil(() => RealSimConnect.IsConnected);
        Assert.Equal("ULLI", RealSimConnect.LastFlightPlan.ArrivalIcao);
        Assert.Equal("27L", RealSimConnect.LastFlightPlan.DepartureRunway);
        Assert.Equal(35000, RealSimConnect.LastFlightPlan.CruiseAltitudeFeet);

        // Saved plans write the altitude with a decimal fraction.
        Environment.SetEnvironmentVariable("SIMCONNECT_FLIGHTPLAN", WritePlan(ConfigHome, "saved.pln", "12000.000000"));
        RealSimConnect.RequestFlightPlanRefresh();
        // Waiting until the altitude leaves 35000 proves the refresh replaced the restored plan.
        PumpUntil(() => RealSimConnect.LastFlightPlan.CruiseAltitudeFeet != 35000);
        Assert.Equal(12000, RealSimConnect.LastFlightPlan.CruiseAltitudeFeet);
    }

    [Fact]
    public void FlightPlanFoundOnDiskWhenTheSimulatorNamesNone()
    {
        string folder = Path.Combine(ConfigHome, "Microsoft Flight Simulator 2024", "MISSIONS", "Custom", "CustomFlight");
        string custom = WritePlan(folder, "CUSTOMFLIGHT.PLN", "350");
        // The second file is dated an hour later, yet CUSTOMFLIGHT.PLN is still picked, so the
        // search prefers that file name over a newer write time.
        File.SetLastWriteTime(WritePlan(folder, "newer.pln", "FL100"), DateTime.Now.AddHours(1));

        ConnectToReplay();
        PumpUntil(() => RealSimConnect.IsConnected);

        Assert.Equal(custom, RealSimConnect.LastFlightPlan.SourcePath);
        // "350" with no FL prefix is also read as a flight level, giving 35000 ft.
        Assert.Equal(35000, RealSimConnect.LastFlightPlan.CruiseAltitudeFeet);
        Assert.True(RealSimConnect.LastFlightPlan.HasArrivalCoordinates);
    }
}
