/*
 * Builds a short hexadecimal machine identifier from the processor ID, the first video
 * controller's PNP device ID or name, and the machine name. The parts are joined with pipes and
 * hashed with SHA-256. The result is cached in a static field, so WMI is queried at most once per
 * process after a non-blank result.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace MSFS2024_VIP;

internal static partial class HardwareFingerprintProvider
{
    private static string? _cachedFingerprint;

    public static string GetFingerprint()
    {
        // A cached non-blank value short-circuits the WMI queries, so every later call returns the
        // same string.
        if (!string.IsNullOrWhiteSpace(_cachedFingerprint))
            return _cachedFingerprint!;

        var processorId = ReadFirstWmiValue("Win32_Processor", "ProcessorId");
        var gpu = ReadFirstWmiValue("Win32_VideoController", "PNPDeviceID");
        // The adapter name is used only when the PNP device ID comes back blank.
        if (string.IsNullOrWhiteSpace(gpu))
            gpu = ReadFirstWmiValue("Win32_VideoController", "Name");

        var raw = $"{processorId}|{gpu}|{Environment.MachineName}";
        // Removing the separators tests whether all three parts are blank; for example "||"
        // becomes "" and the raw input falls back to the machine name alone.
        if (string.IsNullOrWhiteSpace(raw.Replace("|", "")))
            raw = Environment.MachineName;

        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        // Keeps 16 of the 32 hash bytes, and each byte is formatted as two uppercase hex digits,
        // giving a 32-character fingerprint.
        _cachedFingerprint = string.Concat(hashBytes.Take(16).Select(b => b.ToString("X2")));
        if (string.IsNullOrWhiteSpace(_cachedFingerprint))
            _cachedFingerprint = $"PC-{Math.Abs(Environment.MachineName.GetHashCode()):X8}";

        return _cachedFingerprint;
    }
}
