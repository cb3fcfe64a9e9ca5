using System.Management;

namespace MSFS2024_VIP;

internal static partial class HardwareFingerprintProvider
{
    /// <summary>
    /// First non-blank value of the property over the class's instances, trimmed. Any failure,
    /// such as no WMI on this system, gives "".
    /// </summary>
    private static string ReadFirstWmiValue(string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    var value = item[propertyName]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value!.Trim();
                }
            }
        }
        catch
        {
        }

        return "";
    }
}
