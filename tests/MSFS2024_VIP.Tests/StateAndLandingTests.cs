/*
 * Checks how the key=value state log merges and orders keys, and checks the landing rating bands
 * with their bank penalty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class StateAndLandingTests : IsolatedTest
{
    [Fact]
    public void StateLogMergesKeysCaseInsensitivelyWithUpdatedFirst()
    {
        AppStateLogger.WriteState(new Dictionary<string, string> { { "Volume", " 80 " }, { "b", "1" } });
        AppStateLogger.AppendSnapshot("settings", new KeyValuePair<string, string>("volume", "40"));

        var lines = File.ReadAllLines(StatePath);
        Assert.StartsWith("updated=", lines[0]);
        // The appended "volume" overwrites "Volume" but keeps the first spelling. The keys after
        // "updated" run in case-insensitive alphabetical order: b, section, Volume.
        Assert.Equal(new[] { "b=1", "section=settings", "Volume=40" }, lines.Skip(1));
        Assert.Equal("40", AppStateLogger.ReadState()["VOLUME"]);
    }

    [Fact]
    public void LandingRatingBandsAndBankPenalty()
    {
        Assert.Equal(0.42, LandingEvaluator.Evaluate(200, 12, out var sound, out var text), 6);
        Assert.Equal("boarding3.ogg", sound);
        Assert.StartsWith("Средняя посадка (с креном 12", text);

        Assert.Equal(1.00, LandingEvaluator.Evaluate(79, 5, out sound, out text), 6);
        Assert.Equal("Очень мягкая посадка", text);
        // Moving the first argument from 79 to 80 drops the rating from 1.00 to 0.85, so 80 starts
        // the next band.
        Assert.Equal(0.85, LandingEvaluator.Evaluate(80, -5, out _, out _), 6);
        // At 450 the band gives 0.10, and a bank of -16 multiplies it by 0.4.
        Assert.Equal(0.10 * 0.4, LandingEvaluator.Evaluate(450, -16, out sound, out _), 6);
        Assert.Equal("boarding6.ogg", sound);
    }
}
