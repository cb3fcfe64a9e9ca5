/*
 * Tracks license state stored in SettingsManager.Settings: the key, its type, the remaining
 * launches and two hardware fingerprints. Each change is sealed with a salted SHA-256 signature,
 * so an edited settings file is detected at the next InitializeProtection call and the license is
 * reset. When RemoteLicenseService is configured, activation, launch counting and a heartbeat
 * session are confirmed by the server, and any failed server call zeroes the remaining launches.
 * Without the service, activation falls back to comparing against a built-in key. Until a bound
 * fingerprint is stored, IsBoundToCurrentMachine accepts every machine.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MSFS2024_VIP;

internal static class LicenseManager
{
    /// <summary>
    /// Compared ordinally with the normalized key, which is always uppercase. It also decides
    /// between the "master" and "limited" types when the server sends no type.
    /// </summary>
    private const string ValidLicenseKey = "LICENSE-KEY-PLACEHOLDER";
    private const int DemoLaunchLimit = 5;

    private const string StateSignatureSalt = "LICENSE_STATE_SALT_PLACEHOLDER";
    /// <summary>
    /// 30 s between heartbeats, and the first heartbeat is also sent 30 s after the session starts.
    /// </summary>
    private const int HeartbeatIntervalMs = 30000;

    /// <summary>
    /// Process-wide flag that limits launch counting to once per process.
    /// </summary>
    private static bool _launchConsumed;
    private static string? _currentFingerprint;
    private static string _runtimeSessionId = "";
    /// <summary>
    /// Guards _runtimeSessionId and _heartbeatTimer, because the timer callback runs on a
    /// thread-pool thread while the start and stop calls may come from the UI thread.
    /// </summary>
    private static readonly object _sessionSync = new();
    private static System.Threading.Timer? _heartbeatTimer;

    public static string CurrentHardwareFingerprint
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_currentFingerprint))
                _currentFingerprint = HardwareFingerprintProvider.GetFingerprint();

            return _currentFingerprint!;
        }
    }

    /// <summary>
    /// A negative stored count is reported as zero, so consumers never see less than 0.
    /// </summary>
    public static int RemainingLaunches => Math.Max(0, SettingsManager.Settings.RemainingLicenseLaunches);
    public static string LastActivationError { get; private set; } = "";

    public static bool HasLaunchesRemaining
    {
        get
        {
            return IsBoundToCurrentMachine() &&
                   IsCurrentMachineAuthorized() &&
                   RemainingLaunches > 0;
        }
    }

    public static void InitializeProtection()
    {
        var changed = false;

        // On first run, the settings are bound to this machine's fingerprint.
        if (string.IsNullOrWhiteSpace(SettingsManager.Settings.BoundHardwareFingerprint))
        {
            SettingsManager.Settings.BoundHardwareFingerprint = CurrentHardwareFingerprint;
            changed = true;
        }

        // Если в файле настроек есть подпись состояния и она не совпала,
        // просто обнуляем лицензию и оставляем демо-версию.
        if (!string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseStateSignature))
        {
            if (!IsStateSignatureValid())
            {
                SettingsManager.Settings.RemainingLicenseLaunches = 0;
                SettingsManager.Settings.LicenseKey = "";
                SettingsManager.Settings.LicenseType = "demo";
                SettingsManager.Settings.LicenseHardwareFingerprint = "";
                changed = true;
            }
        }
        else
        {
            // Для старых settings.json фиксируем подпись текущего состояния
            changed = true;
        }

        // A settings file copied from another machine keeps its key but loses all launches.
        if (!IsBoundToCurrentMachine() && SettingsManager.Settings.RemainingLicenseLaunches != 0)
        {
            SettingsManager.Settings.RemainingLicenseLaunches = 0;
            changed = true;
        }

        if (!RemoteLicenseService.TryRegisterDemoMachine(out var serverError))
        {
            // A registration failure costs launches only when a server is configured.
            if (RemoteLicenseService.IsConfigured && (SettingsManager.Settings.RemainingLicenseLaunches != 0))
            {
                SettingsManager.Settings.RemainingLicenseLaunches = 0;
                changed = true;
            }
        }

        // The signature is recomputed and saved only when something changed, so an untouched valid
        // state is not rewritten.
        if (changed)
            SaveProtectedState();
    }

    public static void ConsumeLaunchOnce()
    {
        if (_launchConsumed)
            return;

        // The flag is set before the machine and server checks, so a failed or unbound attempt is
        // not retried within the same process.
        _launchConsumed = true;

        if (!IsBoundToCurrentMachine())
            return;

        if (!string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) && RemoteLicenseService.IsConfigured)
        {
            // With a server, the server's count replaces the local one. A refused call zeroes the
            // launches instead of decrementing them.
            var consumeResult = RemoteLicenseService.TryConsumeLicenseLaunch(SettingsManager.Settings.LicenseKey);
            if (!consumeResult.Ok)
            {
                SettingsManager.Settings.RemainingLicenseLaunches = 0;
                SaveProtectedState();
                return;
            }

            if (!string.IsNullOrWhiteSpace(consumeResult.LicenseType))
                SettingsManager.Settings.LicenseType = consumeResult.LicenseType;
            SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, consumeResult.RemainingLaunches);
            SaveProtectedState();
            return;
        }

        // Local counting: for example, 5 becomes 4, and a count that is already 0 stays untouched.
        if (SettingsManager.Settings.RemainingLicenseLaunches > 0)
        {
            SettingsManager.Settings.RemainingLicenseLaunches--;
            SaveProtectedState();
        }
    }

    public static bool TryActivate(string? rawKey)
    {
        LastActivationError = "";
        // NormalizeKey maps null and whitespace to "", so both take the "enter a key" error.
        var key = NormalizeKey(rawKey);
        if (string.IsNullOrWhiteSpace(key))
        {
            LastActivationError = "Введите ключ лицензии.";
            return false;
        }

        if (!IsBoundToCurrentMachine())
        {
            LastActivationError = "Эта копия программы привязана к другому ПК.";
            return false;
        }

        if (RemoteLicenseService.IsConfigured)
        {
            var serverResult = RemoteLicenseService.TryActivateLicense(key);
            if (!serverResult.Ok)
            {
                LastActivationError = string.IsNullOrWhiteSpace(serverResult.Message)
                    ? "Сервер лицензии отклонил ключ."
                    : serverResult.Message;
                return false;
            }

            SettingsManager.Settings.LicenseKey = key;
            // When the server omits a type, the built-in key counts as "master" and any other key
            // as "limited".
            SettingsManager.Settings.LicenseType = string.IsNullOrWhiteSpace(serverResult.LicenseType)
                ? (string.Equals(key, ValidLicenseKey, StringComparison.Ordinal) ? "master" : "limited")
                : serverResult.LicenseType;
            SettingsManager.Settings.LicenseHardwareFingerprint = CurrentHardwareFingerprint;
            SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, serverResult.RemainingLaunches);
            SaveProtectedState();
            StartRuntimeSession();
            return true;
        }

        // Локальный fallback, если backend не настроен.
        if (!string.Equals(key, ValidLicenseKey, StringComparison.Ordinal))
        {
            LastActivationError = "Неверный ключ лицензии.";
            return false;
        }

        SettingsManager.Settings.LicenseKey = key;
        SettingsManager.Settings.LicenseType = "master";
        SettingsManager.Settings.LicenseHardwareFingerprint = CurrentHardwareFingerprint;
        // A local master activation always sets the count to 5, whatever was left before.
        SettingsManager.Settings.RemainingLicenseLaunches = 5;
        SaveProtectedState();
        StartRuntimeSession();

        return true;
    }

    public static void StartRuntimeSession()
    {
        if (!RemoteLicenseService.IsConfigured)
            return;

        if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            return;

        // The lock and the session-id check make a second start a no-op while a session is
        // running.
        lock (_sessionSync)
        {
            if (!string.IsNullOrWhiteSpace(_runtimeSessionId))
                return;

            // Format "N" produces a 32-character hex id without dashes.
            _runtimeSessionId = Guid.NewGuid().ToString("N");

            var startResult = RemoteLicenseService.TryStartSession(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
            if (!startResult.Ok)
            {
                SettingsManager.Settings.RemainingLicenseLaunches = 0;
                SaveProtectedState();
                // Clearing the id lets a later call attempt a fresh session.
                _runtimeSessionId = "";
                return;
            }

            if (!string.IsNullOrWhiteSpace(startResult.LicenseType))
                SettingsManager.Settings.LicenseType = startResult.LicenseType;

            SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, startResult.RemainingLaunches);
            SaveProtectedState();

            _heartbeatTimer = new System.Threading.Timer(_ => SendHeartbeat(), null, HeartbeatIntervalMs, HeartbeatIntervalMs);
        }
    }

    public static void StopRuntimeSession()
    {
        lock (_sessionSync)
        {
            // The timer is disposed first so that no new heartbeat starts for a session that is
            // about to end. A callback already waiting on the lock then finds the id cleared and
            // returns.
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
            }

            if (!string.IsNullOrWhiteSpace(_runtimeSessionId) && !string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
            {
                // Fire-and-forget не используем: нужно успеть закрыть сессию до выхода.
                RemoteLicenseService.TryEndSession(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
            }

            _runtimeSessionId = "";
        }
    }

    public static bool IsCurrentMachineAuthorized()
    {
        // Set only by activation. A blank value means no license is tied to a machine, so every
        // machine is accepted.
        var bound = SettingsManager.Settings.LicenseHardwareFingerprint ?? "";
        if (string.IsNullOrWhiteSpace(bound))
            return true;

        return string.Equals(bound, CurrentHardwareFingerprint, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBoundToCurrentMachine()
    {
        // Set on first run by InitializeProtection. The comparison ignores case.
        var bound = SettingsManager.Settings.BoundHardwareFingerprint ?? "";
        if (string.IsNullOrWhiteSpace(bound))
            return true;

        return string.Equals(bound, CurrentHardwareFingerprint, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeKey(string? rawKey)
    {
        if (string.IsNullOrWhiteSpace(rawKey))
            return "";

        // Trims, uppercases, maps Unicode dash characters to ASCII '-' and removes ordinary
        // spaces, so " abcd–efgh " becomes "ABCD-EFGH". Tabs inside the key are kept.
        return rawKey.Trim()
            .ToUpperInvariant()
            .Replace("‑", "-")
            .Replace("–", "-")
            .Replace("—", "-")
            .Replace(" ", "");
    }

    private static bool IsStateSignatureValid()
    {
        var current = SettingsManager.Settings.LicenseStateSignature ?? "";
        // A blank signature is never valid.
        if (string.IsNullOrWhiteSpace(current))
            return false;

        var expected = ComputeStateSignature();
        return string.Equals(current, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every write of license fields must end here, so that the stored signature matches the saved
    /// values.
    /// </summary>
    private static void SaveProtectedState()
    {
        SettingsManager.Settings.LicenseStateSignature = ComputeStateSignature();
        SettingsManager.Save();
    }

    private static void SendHeartbeat()
    {
        lock (_sessionSync)
        {
            if (string.IsNullOrWhiteSpace(_runtimeSessionId))
                return;

            if (string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey))
                return;

            var result = RemoteLicenseService.TryHeartbeat(SettingsManager.Settings.LicenseKey, _runtimeSessionId);
            // A failed heartbeat zeroes launches but keeps the session and timer running, so a
            // later successful heartbeat restores the server's count.
            if (!result.Ok)
            {
                SettingsManager.Settings.RemainingLicenseLaunches = 0;
                SaveProtectedState();
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.LicenseType))
                SettingsManager.Settings.LicenseType = result.LicenseType;
            SettingsManager.Settings.RemainingLicenseLaunches = Math.Max(0, result.RemainingLaunches);
            SaveProtectedState();
        }
    }

    private static string ComputeStateSignature()
    {
        // Null fields contribute empty text between the pipes. A change to any field, including
        // the count, changes the 64-hex-character result.
        var raw =
            StateSignatureSalt + "|" +
            SettingsManager.Settings.BoundHardwareFingerprint + "|" +
            SettingsManager.Settings.LicenseHardwareFingerprint + "|" +
            SettingsManager.Settings.LicenseType + "|" +
            SettingsManager.Settings.LicenseKey + "|" +
            SettingsManager.Settings.RemainingLicenseLaunches;

        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));

        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
            sb.Append(b.ToString("X2"));

        return sb.ToString();
    }
}
