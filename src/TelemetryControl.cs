/*
 * Lays out thirteen value rows under a title, aircraft and profile line, and fills them through
 * four entry points: UpdateData for each sample, UpdateFlightPlan, UpdatePhase and ResetDisplay.
 * Each entry point called off the UI thread re-queues itself on that thread with BeginInvoke and
 * returns at once, without waiting. The plan stored by UpdateFlightPlan is shared with UpdateData,
 * which uses its arrival point to compute the great-circle distance from the current position.
 * ResetDisplay puts every label back to its empty mark and replaces the stored plan.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MSFS2024_VIP;

/// <summary>
/// Live flight values, the flight plan and the phase. The layout is fixed at 302×420 with absolute
/// child bounds, like the licence screen.
/// </summary>
public class TelemetryControl : UserControl
{
    /// <summary>
    /// Shown wherever a value is absent or blank.
    /// </summary>
    private const string EmptyMark = "—";
    /// <summary>
    /// The Earth's mean radius in nautical miles, so DistanceNm returns nautical miles.
    /// </summary>
    private const double EarthRadiusNm = 3440.065;

    private readonly Label lblTitle;
    private readonly Label lblAircraft;
    private readonly Label lblProfile;
    private readonly Label lblPhase;
    private readonly Label lblAltitude;
    private readonly Label lblHeightAboveGround;
    private readonly Label lblIndicatedAirspeed;
    private readonly Label lblGroundSpeed;
    private readonly Label lblVerticalSpeed;
    private readonly Label lblHeading;
    private readonly Label lblFuel;
    private readonly Label lblGroundState;
    private readonly Label lblRoute;
    private readonly Label lblCruise;
    private readonly Label lblFlightType;
    private readonly Label lblDistance;

    /// <summary>
    /// The constructor sets this through ResetDisplay, so it starts as a freshly constructed plan
    /// rather than unset.
    /// </summary>
    private FlightPlanData _flightPlan;

    public TelemetryControl()
    {
        // The size is set before the labels are built, because the title takes its width from
        // Width.
        Size = new Size(302, 420);
        BackColor = Color.Transparent;

        var titleFont = new Font("Segoe UI", 16, FontStyle.Bold);
        var bodyFont = new Font("Segoe UI", 10, FontStyle.Bold);
        var smallFont = new Font("Segoe UI", 9, FontStyle.Bold);
        var textColor = Color.FromArgb(15, 15, 15);

        lblTitle = LicenseControl.CreateLabel("ТЕЛЕМЕТРИЯ", titleFont, textColor, new Rectangle(0, 0, Width, 28));
        lblTitle.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblTitle);

        lblAircraft = LicenseControl.CreateLabel("", bodyFont, textColor, new Rectangle(12, 34, 278, 22));
        lblAircraft.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblAircraft);

        lblProfile = LicenseControl.CreateLabel("", smallFont, textColor, new Rectangle(12, 56, 278, 20));
        lblProfile.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblProfile);

        // top is the running y position that AddRow captures and advances by 24 for each 22-pixel
        // row. The thirteen rows start at 84 and 108, and the last starts at 84 + 12 × 24 = 372
        // and ends at 394, inside the 420 height.
        var top = 84;
        Label AddRow()
        {
            var label = LicenseControl.CreateLabel("", bodyFont, textColor, new Rectangle(16, top, 274, 22));
            Controls.Add(label);
            top += 24;
            return label;
        }

        // The order of these calls fixes the order of the rows from top to bottom.
        lblPhase = AddRow();
        lblAltitude = AddRow();
        lblHeightAboveGround = AddRow();
        lblIndicatedAirspeed = AddRow();
        lblGroundSpeed = AddRow();
        lblVerticalSpeed = AddRow();
        lblHeading = AddRow();
        lblFuel = AddRow();
        lblGroundState = AddRow();
        lblRoute = AddRow();
        lblCruise = AddRow();
        lblFlightType = AddRow();
        lblDistance = AddRow();

        // This gives every label its empty text and sets _flightPlan before any update can arrive.
        ResetDisplay();
    }

    public void UpdateData(AircraftData data)
    {
        // This is the same marshalling pattern used by every public method here. The sample is
        // handed to the queued call, and this call returns without touching any label.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<AircraftData>(UpdateData), data);
            return;
        }

        lblAircraft.Text = string.IsNullOrWhiteSpace(data.Title) ? EmptyMark : data.Title;
        lblProfile.Text = AircraftSpeedProfileManager.ActiveDisplayLine;
        // The "0" format rounds to a whole number, so 1234.6 ft shows as 1235 ft.
        lblAltitude.Text = "Высота: " + data.PlaneAltitude.ToString("0") + " ft";
        lblHeightAboveGround.Text = "Над землёй: " + data.AltitudeAboveGround.ToString("0") + " ft";
        lblIndicatedAirspeed.Text = "Приборная: " + data.IndicatedAirspeed.ToString("0") + " kt";
        lblGroundSpeed.Text = "Путевая: " + data.GroundSpeed.ToString("0") + " kt";
        lblVerticalSpeed.Text = "Вертикальная: " + data.VerticalSpeed.ToString("0") + " fpm";
        // The "000" format pads the heading to three digits, so 7.4 shows as 007°.
        lblHeading.Text = "Курс: " + data.HeadingDegrees.ToString("000") + "°";
        lblFuel.Text = "Топливо: " + data.FuelPercent.ToString("0") + "%";
        lblGroundState.Text = data.OnGround ? "На земле" : "В воздухе";

        // The arrival coordinates come from AirportDatabase; a plan without them shows no distance.
        lblDistance.Text = _flightPlan.HasArrivalCoordinates
            ? "До " + _flightPlan.ArrivalIcao + ": " + DistanceNm(data.Latitude, data.Longitude, _flightPlan.ArrivalLat, _flightPlan.ArrivalLon).ToString("0") + " nm"
            : "До прибытия: " + EmptyMark;
    }

    public void UpdateFlightPlan(FlightPlanData plan)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<FlightPlanData>(UpdateFlightPlan), plan);
            return;
        }

        // The plan is stored first, so the next sample measures its distance to the new arrival.
        _flightPlan = plan;
        // Example: departure UUEE with runway 24L and an arrival URSS with a blank runway give
        // "UUEE 24L → URSS".
        lblRoute.Text = "Маршрут: " + FormatAirport(plan.DepartureIcao, plan.DepartureRunway) + " → " + FormatAirport(plan.ArrivalIcao, plan.ArrivalRunway);
        // A cruise altitude of zero or less counts as unset, while 35000 shows as "35000 ft".
        lblCruise.Text = "Эшелон: " + (plan.CruiseAltitudeFeet > 0 ? plan.CruiseAltitudeFeet + " ft" : EmptyMark);
        lblFlightType.Text = "Тип рейса: " + (string.IsNullOrWhiteSpace(plan.FlightType) ? EmptyMark : plan.FlightType);
    }

    public void UpdatePhase(FlightPhaseType phase)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<FlightPhaseType>(UpdatePhase), phase);
            return;
        }

        lblPhase.Text = "Фаза: " + GetPhaseName(phase);
    }

    /// <summary>
    /// Power off: every value goes back to its empty mark, and the stored plan is dropped.
    /// </summary>
    public void ResetDisplay()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(ResetDisplay));
            return;
        }

        // The previous plan is discarded, so later samples no longer read its arrival.
        _flightPlan = new FlightPlanData();
        lblAircraft.Text = EmptyMark;
        // The profile line is cleared to empty rather than to the dash.
        lblProfile.Text = "";
        lblPhase.Text = "Фаза: " + EmptyMark;
        lblAltitude.Text = "Высота: " + EmptyMark;
        lblHeightAboveGround.Text = "Над землёй: " + EmptyMark;
        lblIndicatedAirspeed.Text = "Приборная: " + EmptyMark;
        lblGroundSpeed.Text = "Путевая: " + EmptyMark;
        lblVerticalSpeed.Text = "Вертикальная: " + EmptyMark;
        lblHeading.Text = "Курс: " + EmptyMark;
        lblFuel.Text = "Топливо: " + EmptyMark;
        lblGroundState.Text = EmptyMark;
        lblRoute.Text = "Маршрут: " + EmptyMark;
        lblCruise.Text = "Эшелон: " + EmptyMark;
        lblFlightType.Text = "Тип рейса: " + EmptyMark;
        lblDistance.Text = "До прибытия: " + EmptyMark;
    }

    /// <summary>
    /// The default covers any value outside the eight named members, such as an int cast to the
    /// enum.
    /// </summary>
    private static string GetPhaseName(FlightPhaseType phase)
    {
        switch (phase)
        {
            case FlightPhaseType.Preflight: return "Предполётная подготовка";
            case FlightPhaseType.Taxi: return "Руление";
            case FlightPhaseType.Takeoff: return "Взлёт";
            case FlightPhaseType.Climb: return "Набор высоты";
            case FlightPhaseType.Cruise: return "Крейсерский полёт";
            case FlightPhaseType.Descent: return "Снижение";
            case FlightPhaseType.Approach: return "Заход на посадку";
            case FlightPhaseType.Landing: return "Посадка";
            default: return EmptyMark;
        }
    }

    /// <summary>
    /// A blank ICAO code gives the dash even when a runway is set, and a blank runway leaves the
    /// code on its own.
    /// </summary>
    private static string FormatAirport(string? icao, string? runway)
    {
        if (string.IsNullOrWhiteSpace(icao))
            return EmptyMark;

        return string.IsNullOrWhiteSpace(runway) ? icao! : icao + " " + runway;
    }

    /// <summary>
    /// Great-circle distance by the haversine formula.
    /// </summary>
    private static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        // Worked example: from 0°,0° to 0°,1°, dLat is 0 and dLon is 0.017453 rad. a =
        // sin²(0.0087266) ≈ 7.615e-5, and 2 × 3440.065 × asin(0.0087266) ≈ 60.04 nm.
        double dLat = ToRadians(lat2 - lat1);
        double dLon = ToRadians(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push √a slightly above 1 for nearly antipodal points, and Asin would then
        // return NaN; the clamp holds it at 1.
        return 2 * EarthRadiusNm * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
}
