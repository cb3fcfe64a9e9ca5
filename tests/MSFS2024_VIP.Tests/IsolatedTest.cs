using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// The program keeps its state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSFS2024_VIP.Tests;

/// <summary>
/// Gives the run its own ApplicationData (settings.json and the simulator's flight-plan folder)
/// and a fresh state before each test: no test reads a developer's files or another test's
/// licence state. state.txt lives beside the test assembly and is deleted too.
/// </summary>
public abstract class IsolatedTest
{
    protected static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    protected static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "msfs2024-vip-tests-" + Process.GetCurrentProcess().Id);
    protected static readonly string StatePath = Path.Combine(BaseDir, "state.txt");
    protected static readonly string SettingsPath = Path.Combine(ConfigHome, "MSFS2024_VIP", "settings.json");
    protected static readonly string StubsDir = Path.Combine(BaseDir, "Stubs");

    private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    protected IsolatedTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", null);
        Environment.SetEnvironmentVariable("SIMCONNECT_FLIGHTPLAN", null);
        if (Directory.Exists(ConfigHome))
            Directory.Delete(ConfigHome, true);
        Directory.CreateDirectory(ConfigHome);
        File.Delete(StatePath);

        RealSimConnect.Disconnect();
        ReloadSettings();
        SetField(typeof(LicenseManager), "_launchConsumed", false);
        ServiceTypeHelper.SetMissionTypeLocked(false);
        Program.BoardingStarted = false;
        Program.BoardingCompleted = false;
        Program.DialogueManager = new DialogueManager();
        Thread.Sleep(300); // lets the shared 250 ms click guard accept the next click
    }

    /// <summary>
    /// Drops the settings in memory, so the next use reads settings.json again, as a new start does.
    /// </summary>
    protected static void ReloadSettings() => SetField(typeof(SettingsManager), "_settings", null);

    protected static T GetField<T>(object target, string name) => (T)target.GetType().GetField(name, AnyMember)!.GetValue(target);

    protected static void SetField(object target, string name, object? value)
    {
        var type = target as Type ?? target.GetType();
        type.GetField(name, AnyMember)!.SetValue(target is Type ? null : target, value);
    }

    protected static object? Invoke(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        return type.GetMethod(name, AnyMember)!.Invoke(target is Type ? null : target, args);
    }

    /// <summary>
    /// Starts the always-refusing licence server stand-in on a free loopback port and points the
    /// settings at it. Its printed lines are collected in Calls.
    /// </summary>
    protected sealed class LicenseServerStandIn : IDisposable
    {
        private readonly Process _process;
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Calls = new();

        public LicenseServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(StubsDir, "license_server.py")}\" {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) Calls.Enqueue(e.Data); };
            _process.BeginOutputReadLine();

            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }

            SettingsManager.Settings.LicenseServerUrl = "http://127.0.0.1:" + port;
            SettingsManager.Settings.LicenseServerAnonKey = "test-anon-key";
        }

        public bool WaitForCall(string function, string carrying = "")
        {
            bool Seen() => Calls.Any(call => call.StartsWith("rpc " + function + ":") && call.Contains(carrying));
            for (int i = 0; i < 40 && !Seen(); i++)
                Thread.Sleep(50);
            return Seen();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
