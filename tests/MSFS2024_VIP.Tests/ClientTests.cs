using System;
using System.IO;
using Xunit;

namespace MSFS2024_VIP.Tests;

public class ClientTests : IsolatedTest
{
    [Fact]
    public void LicenseServerRefusalComesBackAsAFailedResult()
    {
        using var server = new LicenseServerStandIn();
        Assert.True(RemoteLicenseService.IsConfigured);

        var result = RemoteLicenseService.TryStartSession("ABCD-1234-EFGH-5678", "session-1");

        Assert.False(result.Ok);
        Assert.Equal("Сервер лицензии отклонил запрос.", result.Message);
        Assert.True(server.WaitForCall("start_license_session", "\"session_id\":\"session-1\""));
    }

    [Fact]
    public void UnconfiguredOrUnreachableServerGivesAFailedResult()
    {
        // The base constructor has just reloaded settings from an empty folder, so no server
        // address is set here.
        Assert.False(RemoteLicenseService.IsConfigured);
        Assert.False(RemoteLicenseService.TryRegisterDemoMachine(out string error));
        Assert.Equal("Сервер лицензии не настроен.", error);

        // Port 1 on loopback normally has no listener, so the call fails to connect and gives the
        // server-error message.
        SettingsManager.Settings.LicenseServerUrl = "http://127.0.0.1:1";
        SettingsManager.Settings.LicenseServerAnonKey = "test-anon-key";
        var result = RemoteLicenseService.TryActivateLicense("ABCD-1234-EFGH-5678");
        Assert.False(result.Ok);
        Assert.StartsWith("Ошибка сервера лицензии", result.Message);
    }

    [Fact]
    public void UpdateIsOfferedOnlyForANewerVersion()
    {
        string manifest = Path.Combine(ConfigHome, "version.json");
        File.Copy(Path.Combine(StubsDir, "version.json"), manifest);
        Assert.Equal("9.9.9", (string)UpdateService.FetchNewerManifest(new Uri(manifest).AbsoluteUri)["version"]);

        // An older version in the manifest gives null, so no update is offered.
        File.WriteAllText(manifest, "{ \"version\": \"0.9.0\", \"url\": \"http://127.0.0.1/\" }");
        Assert.Null(UpdateService.FetchNewerManifest(new Uri(manifest).AbsoluteUri));
    }
}
