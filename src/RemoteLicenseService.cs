using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MSFS2024_VIP;

/// <summary>
/// One answer of the licence server. Ok is false, with Message saying why, whenever the server
/// refused or could not be asked.
/// </summary>
internal sealed class RemoteLicenseResult
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    [JsonProperty("license_type")]
    public string LicenseType { get; set; } = "";

    [JsonProperty("remaining_launches")]
    public int RemainingLaunches { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; } = "";
}

/// <summary>
/// Calls the licence server's RPC functions: a JSON POST to
/// &lt;LicenseServerUrl&gt;/rest/v1/rpc/&lt;function&gt; carrying the anonymous key. Calls are
/// synchronous and never throw.
/// </summary>
internal static class RemoteLicenseService
{
    private const int RequestTimeoutMs = 10000;

    /// <summary>
    /// Both the server URL and its anonymous key are set and differ from the shipped placeholders.
    /// </summary>
    public static bool IsConfigured
    {
        get
        {
            var shipped = new AppSettings();
            var url = SettingsManager.Settings.LicenseServerUrl;
            var anonKey = SettingsManager.Settings.LicenseServerAnonKey;
            return !string.IsNullOrWhiteSpace(url) && url != shipped.LicenseServerUrl &&
                   !string.IsNullOrWhiteSpace(anonKey) && anonKey != shipped.LicenseServerAnonKey;
        }
    }

    public static bool TryRegisterDemoMachine(out string error)
    {
        var result = Call("register_demo_machine", null, null);
        error = result.Ok ? "" : result.Message;
        return result.Ok;
    }

    public static RemoteLicenseResult TryActivateLicense(string key) => Call("activate_license", key, null);

    public static RemoteLicenseResult TryConsumeLicenseLaunch(string key) => Call("consume_license_launch", key, null);

    public static RemoteLicenseResult TryStartSession(string key, string sessionId) => Call("start_license_session", key, sessionId);

    public static RemoteLicenseResult TryHeartbeat(string key, string sessionId) => Call("heartbeat_license_session", key, sessionId);

    public static RemoteLicenseResult TryEndSession(string key, string sessionId) => Call("end_license_session", key, sessionId);

    private static RemoteLicenseResult Call(string function, string? key, string? sessionId)
    {
        if (!IsConfigured)
            return new RemoteLicenseResult { Message = "Сервер лицензии не настроен." };

        try
        {
            var body = new JObject { ["hardware_fingerprint"] = LicenseManager.CurrentHardwareFingerprint };
            if (key != null)
                body["license_key"] = key;
            if (sessionId != null)
                body["session_id"] = sessionId;

            var anonKey = SettingsManager.Settings.LicenseServerAnonKey;
            var request = (HttpWebRequest)WebRequest.Create(SettingsManager.Settings.LicenseServerUrl.TrimEnd('/') + "/rest/v1/rpc/" + function);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = RequestTimeoutMs;
            request.Headers["apikey"] = anonKey;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + anonKey;

            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            using (var requestStream = request.GetRequestStream())
                requestStream.Write(bytes, 0, bytes.Length);

            using var response = request.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            return JsonConvert.DeserializeObject<RemoteLicenseResult>(reader.ReadToEnd())
                ?? new RemoteLicenseResult { Message = "Пустой ответ сервера лицензии." };
        }
        catch (Exception ex)
        {
            // Transport and HTTP errors and an unreadable answer all end here.
            return new RemoteLicenseResult { Message = "Ошибка сервера лицензии: " + ex.Message };
        }
    }
}
