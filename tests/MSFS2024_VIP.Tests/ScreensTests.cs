/*
 * Drives the telemetry and settings screens directly, with no form around them, and checks the
 * captions their child controls show. Telemetry gets a flight plan, aircraft data and a phase, and
 * is then reset. Settings are changed through their controls, reloaded from storage, and shown
 * again in a fresh screen.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class ScreensTests : IsolatedTest
{
    /// <summary>
    /// Reads only the direct children of the control, so a caption nested inside a panel would not
    /// be found by these assertions.
    /// </summary>
    private static string[] Texts(Control control) => control.Controls.Cast<Control>().Select(c => c.Text).ToArray();

    [Fact]
    public void TelemetryShowsDataPlanPhaseAndDistanceToArrival()
    {
        var telemetry = new TelemetryControl();
        telemetry.UpdateFlightPlan(new FlightPlanData
        {
            DepartureIcao = "UUEE",
            DepartureRunway = "24L",
            ArrivalIcao = "ULLI",
            ArrivalRunway = "28R",
            CruiseAltitudeFeet = 12000,
            ArrivalLat = 59.8003,
            ArrivalLon = 30.2625
        });
        telemetry.UpdateData(new AircraftData
        {
            Title = "Airbus A320neo FlyByWire",
            PlaneAltitude = 12000.4,
            IndicatedAirspeed = 280,
            VerticalSpeed = -1500,
            FuelPercent = 74.6,
            Latitude = 55.97259900,
            Longitude = 37.41460000
        });
        telemetry.UpdatePhase(FlightPhaseType.Cruise);

        var texts = Texts(telemetry);
        Assert.Contains("Airbus A320neo FlyByWire", texts);
        Assert.Contains("Высота: 12000 ft", texts);
        Assert.Contains("Приборная: 280 kt", texts);
        Assert.Contains("Вертикальная: -1500 fpm", texts);
        // Fuel 74.6 shows as 75, so the value is rounded rather than cut off; altitude 12000.4
        // shows as 12000 either way.
        Assert.Contains("Топливо: 75%", texts);
        Assert.Contains("В воздухе", texts);
        Assert.Contains("Маршрут: UUEE 24L → ULLI 28R", texts);
        Assert.Contains("Эшелон: 12000 ft", texts);
        Assert.Contains("Фаза: Крейсерский полёт", texts);
        // The 324 nm runs from the aircraft position near UUEE to the plan's arrival coordinates,
        // and the label names the arrival ICAO instead of the generic caption.
        Assert.Contains("До ULLI: 324 nm", texts);

        telemetry.ResetDisplay();
        Assert.Contains("Высота: —", Texts(telemetry));
        Assert.Contains("До прибытия: —", Texts(telemetry));
    }

    [Fact]
    public void PlanWithoutArrivalCoordinatesShowsNoDistance()
    {
        var telemetry = new TelemetryControl();
        // The plan has an arrival code but no arrival coordinates, so no distance is shown even
        // though a position is known.
        telemetry.UpdateFlightPlan(new FlightPlanData { ArrivalIcao = "XXXX" });
        telemetry.UpdateData(new AircraftData { Latitude = 55.97, Longitude = 37.41 });

        Assert.Contains("До прибытия: —", Texts(telemetry));
    }

    [Fact]
    public void SettingsChangesAreSavedAndSurviveARestart()
    {
        var settings = new SettingsControl();
        // Controls are reached by their private field names, so renaming a field in
        // SettingsControl breaks these lookups.
        GetField<TrackBar>(settings, "trackVolume").Value = 35;
        GetField<CheckBox>(settings, "chkRandomEvents").Checked = false;
        Assert.Equal("Громкость: 35%", GetField<Label>(settings, "lblVolume").Text);

        ReloadSettings();
        Assert.Equal(35, SettingsManager.Settings.Volume);
        Assert.False(SettingsManager.Settings.EnableRandomEvents);
        // The same values also reach the state log, where the unchecked box is stored as "0" and
        // the unchanged mission type is written alongside.
        var state = AppStateLogger.ReadState();
        Assert.Equal("35", state["volume"]);
        Assert.Equal("0", state["random_events"]);
        Assert.Equal("VIP перевозка", state["mission_type"]);

        // A new screen shows the stored values and saves nothing by showing them.
        var shown = new SettingsControl();
        Assert.Equal(35, GetField<TrackBar>(shown, "trackVolume").Value);
        Assert.False(GetField<CheckBox>(shown, "chkRandomEvents").Checked);
    }
}
