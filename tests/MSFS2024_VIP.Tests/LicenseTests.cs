/*
 * Tests the launch-counted licence kept in settings.json. Each simulated start uses one demo
 * launch and signs the stored state. A broken signature or a copy bound to another machine leaves
 * no launches. The licence screen formats keys and shows activation errors. StartProgram repeats
 * the start sequence, so two calls in one test act as two launches of the program.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class LicenseTests : IsolatedTest
{
    /// <summary>
    /// What Program.Main runs before any form exists.
    /// </summary>
    private static void StartProgram()
    {
        // Clearing the consumed flag and the settings in memory makes this call act as a new
        // process, so a second StartProgram uses a launch again.
        SetField(typeof(LicenseManager), "_launchConsumed", false);
        ReloadSettings();
        LicenseManager.InitializeProtection();
        LicenseManager.ConsumeLaunchOnce();
        LicenseManager.StartRuntimeSession();
    }

    private static JObject StoredSettings() => JObject.Parse(File.ReadAllText(SettingsPath));

    [Fact]
    public void FreshStartUsesOneDemoLaunchAndSignsTheState()
    {
        StartProgram();

        var stored = StoredSettings();
        // One launch used leaves 4, so a fresh state starts with five.
        Assert.Equal(4, (int)stored["RemainingLicenseLaunches"]);
        Assert.Equal(LicenseManager.CurrentHardwareFingerprint, (string)stored["BoundHardwareFingerprint"]);
        Assert.Equal(64, ((string)stored["LicenseStateSignature"]).Length);

        // A valid signature survives the next start, which uses one more launch.
        StartProgram();
        Assert.Equal(3, (int)StoredSettings()["RemainingLicenseLaunches"]);
        Assert.True(LicenseManager.HasLaunchesRemaining);
    }

    [Fact]
    public void TamperedSignatureResetsToDemoWithNoLaunches()
    {
        StartProgram();
        var stored = StoredSettings();
        // These fields are changed without signing them again. The next start then finds the
        // signature wrong and resets to demo with 0 launches, not 500.
        stored["RemainingLicenseLaunches"] = 500;
        stored["LicenseType"] = "limited";
        File.WriteAllText(SettingsPath, stored.ToString());

        StartProgram();

        Assert.Equal(0, SettingsManager.Settings.RemainingLicenseLaunches);
        Assert.Equal("demo", SettingsManager.Settings.LicenseType);
        Assert.False(LicenseManager.HasLaunchesRemaining);
    }

    [Fact]
    public void CopyBoundToAnotherMachineGetsNoLaunches()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // The settings are written without a signature and bound to a fingerprint that is not this
        // machine's.
        File.WriteAllText(SettingsPath, "{ \"BoundHardwareFingerprint\": \"ANOTHER-MACHINE\", \"RemainingLicenseLaunches\": 5 }");

        StartProgram();

        Assert.Equal(0, SettingsManager.Settings.RemainingLicenseLaunches);
        Assert.False(LicenseManager.IsBoundToCurrentMachine());
        // LicenseControl reads the binding when it is built and shows it in lblStatus.
        Assert.Equal("Эта копия программы привязана к другому ПК.", GetField<Label>(new LicenseControl(), "lblStatus").Text);
    }

    [Fact]
    public void LicenseScreenFormatsTheKeyAndShowsActivationErrors()
    {
        StartProgram();
        var control = new LicenseControl();
        var keyBox = GetField<TextBox>(control, "txtLicenseKey");
        var status = GetField<Label>(control, "lblStatus");

        // The box uppercases the text, drops spaces and groups it in fours with hyphens, so "ab
        // cd1234efgh" becomes "ABCD-1234-EFGH".
        keyBox.Text = "ab cd1234efgh";
        Assert.Equal("ABCD-1234-EFGH", keyBox.Text);

        // TryActivateLicense is private and is called by reflection. A three-group key is refused
        // as invalid, and the box keeps its text.
        Invoke(control, "TryActivateLicense");
        Assert.Equal("Неверный ключ лицензии.", status.Text);
        Assert.Equal("ABCD-1234-EFGH", keyBox.Text);

        keyBox.Text = "";
        Invoke(control, "TryActivateLicense");
        Assert.Equal("Введите ключ лицензии.", status.Text);
        // Failed activations leave the count at 4, from the single start.
        Assert.Equal(4, SettingsManager.Settings.RemainingLicenseLaunches);
    }

    [Fact]
    public void ConfiguredServerRefusalZeroesTheDemoAndShowsOnTheLicenseScreen()
    {
        using var server = new LicenseServerStandIn();
        SettingsManager.Save();

        StartProgram();
        Assert.Equal(0, SettingsManager.Settings.RemainingLicenseLaunches);

        var control = new LicenseControl();
        Assert.Equal("Лимит закончился или ключ привязан к другому ПК.", GetField<Label>(control, "lblStatus").Text);
        GetField<TextBox>(control, "txtLicenseKey").Text = "ABCD-1234-EFGH-5678";
        Invoke(control, "TryActivateLicense");

        Assert.Equal("Сервер лицензии отклонил запрос.", GetField<Label>(control, "lblStatus").Text);
        // A refused activation stores no key.
        Assert.Equal("", SettingsManager.Settings.LicenseKey);
        Assert.True(server.WaitForCall("register_demo_machine", LicenseManager.CurrentHardwareFingerprint));
        Assert.True(server.WaitForCall("activate_license", "ABCD-1234-EFGH-5678"));
    }
}
