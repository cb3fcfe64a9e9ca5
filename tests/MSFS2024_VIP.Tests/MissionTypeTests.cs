/*
 * Tests the main menu's mission-type buttons, the lock that blocks them, the normalising of stored
 * names, and the 250 ms guard shared by tablet clicks. The handlers are private and are called by
 * reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class MissionTypeTests : IsolatedTest
{
    private readonly MainMenuControl _menu = new MainMenuControl();

    private void Click(string handler)
    {
        // Waits longer than the guard's 250 ms window, so the handler's click is accepted.
        Thread.Sleep(300);
        Invoke(_menu, handler, _menu, EventArgs.Empty);
    }

    [Fact]
    public void ChoosingFreeFlightStoresItForTheNextStart()
    {
        Assert.True(ServiceTypeHelper.IsVipCurrent());

        Click("BtnFree_Click");

        Assert.Equal("Свободный полёт", SettingsManager.Settings.MissionType);
        // Reading the settings back from disk shows that the choice was saved. The state file
        // records it too.
        ReloadSettings();
        Assert.True(ServiceTypeHelper.IsFreeFlightCurrent());
        Assert.False(ServiceTypeHelper.IsVipCurrent());
        Assert.Equal("Свободный полёт", AppStateLogger.ReadState()["mission_type"]);
    }

    [Fact]
    public void ChoiceIsIgnoredWhileTheTypeIsLocked()
    {
        ServiceTypeHelper.SetMissionTypeLocked(true);

        Click("BtnFree_Click");

        Assert.Equal("VIP", SettingsManager.Settings.MissionType);
        // A locked choice writes no settings file.
        Assert.False(File.Exists(SettingsPath));

        // A disposed menu no longer listens to the lock.
        _menu.Dispose();
        // MissionTypeLockChanged is a private static event field. After Dispose, none of its
        // handlers target this menu.
        var listeners = (Delegate)typeof(ServiceTypeHelper).GetField("MissionTypeLockChanged", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        Assert.DoesNotContain(listeners?.GetInvocationList() ?? new Delegate[0], d => d.Target == _menu);
    }

    [Fact]
    public void DisabledTypeDoesNothingAndLeavesTheClickGuardFree()
    {
        Click("BtnCargo_Click");

        Assert.Equal("VIP", SettingsManager.Settings.MissionType);
        Assert.False(File.Exists(SettingsPath));
        // The disabled button did not use up the guard, so the next click is still accepted.
        Assert.True(UiClickGuard.TryAcceptTabletClick());
    }

    [Fact]
    public void StoredNamesAreNormalized()
    {
        // "VIP" becomes the full name. Case and outer spaces are ignored, and a blank name gives
        // an empty string.
        Assert.Equal("VIP перевозка", ServiceTypeHelper.NormalizeMissionType("VIP"));
        Assert.Equal("Свободный полёт", ServiceTypeHelper.NormalizeMissionType("  свободный ПОЛЁТ "));
        Assert.Equal("Другое", ServiceTypeHelper.NormalizeMissionType(" Другое "));
        Assert.Equal("", ServiceTypeHelper.NormalizeMissionType("  "));
    }

    [Fact]
    public void ClickGuardRefusesAClickWithin250Milliseconds()
    {
        Thread.Sleep(300);
        Assert.True(UiClickGuard.TryAcceptTabletClick());
        Assert.False(UiClickGuard.TryAcceptTabletClick());
        Thread.Sleep(300);
        Assert.True(UiClickGuard.TryAcceptTabletClick());
    }
}
