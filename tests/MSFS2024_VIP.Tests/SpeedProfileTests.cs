/*
 * Resolves speed profiles from the aircraft title and ATC model, then checks the chosen profile,
 * its display line and its callout speeds, including category fallbacks. Each call goes through
 * the static manager, so ActiveProfile holds the result of the most recent resolve.
 */
using Xunit;

namespace MSFS2024_VIP.Tests;

/// <summary>
/// Runs against the shipped Data/AircraftSpeeds.json, copied beside the program.
/// </summary>
public class SpeedProfileTests : IsolatedTest
{
    /// <summary>
    /// Returns null when nothing matches, as the glider case shows.
    /// </summary>
    private static AircraftSpeedProfile Resolve(string title, string atcModel = "")
    {
        AircraftSpeedProfileManager.ResolveForCurrentAircraft(new AircraftData { Title = title, AtcModel = atcModel });
        return AircraftSpeedProfileManager.ActiveProfile;
    }

    [Fact]
    public void RecordedAircraftGetsItsProfileAndCalloutSpeeds()
    {
        var profile = Resolve("Airbus A320neo FlyByWire", "A20N");

        Assert.Equal("a320neo", profile.Id);
        Assert.Equal("V1 130-145 | VR 135-150 | V3 140-155", AircraftSpeedProfileManager.ActiveDisplayLine);
        // Callout speeds are the lower ends of the ranges: 130 from 130-145, 135 from 135-150 and
        // 140 from 140-155.
        Assert.Equal(130, profile.V1CalloutSpeed);
        Assert.Equal(135, profile.VRCalloutSpeed);
        Assert.Equal(140, profile.V2CalloutSpeed);
        Assert.Contains("profile_id=a320neo", System.IO.File.ReadAllText(StatePath));
    }

    [Fact]
    public void FirstMatchingProfileInFileOrderWins()
    {
        // "A320" of the plain A320 profile matches too, but the neo profile comes first.
        Assert.Equal("a320neo", Resolve("Airbus A320neo").Id);
        Assert.Equal("a320", Resolve("Airbus A320 CFM").Id);
        // The title matches no profile here, so the B738 ATC model selects the 737 profile.
        Assert.Equal("b737", Resolve("Generic airliner", "B738").Id);
        Assert.Null(Resolve("Unknown glider"));
    }

    [Fact]
    public void CategoryFallbackFillsMissingRangesAndCanSilenceCallouts()
    {
        var jet = Resolve("Boeing 787-10 Dreamliner");
        Assert.Equal(new[] { 150, 170 }, jet.V2);
        Assert.Equal("V1 140-160 | VR 145-165 | V3 150-170", jet.DisplayLine);

        var light = Resolve("Cessna Skyhawk 172");
        // The light category turns callouts off and empties the display line, yet still carries a
        // safe-climb speed of 74.
        Assert.False(light.CalloutsEnabled);
        Assert.Equal(74, light.SafeClimbCalloutSpeed);
        Assert.Equal("", light.DisplayLine);
    }
}
