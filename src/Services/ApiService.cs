using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace OceanMonitor2.Services;

/// <summary>
/// Client of the telemetry server. The address is read from AppSettings.ServerUrl when the
/// instance is built, so a changed URL needs a new instance.
/// </summary>
public class ApiService
{
    // Beside settings.json, in the same ApplicationData folder.
    private static readonly string CredentialsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OceanRemoteMonitor", "credentials.json");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _baseUrl = AppSettings.ServerUrl;
    private string? _token;

    /// <summary>Set by a successful sign-in.</summary>
    public string? Username { get; private set; }

    /// <summary>
    /// The error is the server's message for a refused sign-in, and null when the server cannot be
    /// reached, so the caller shows its own connection message.
    /// </summary>
    public async Task<(bool success, string? error)> LoginAsync(string username, string password)
    {
        try
        {
            using var res = await Http.PostAsJsonAsync(_baseUrl + "/api/login", new { username, password });
            string body = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (res.IsSuccessStatusCode && doc.RootElement.TryGetProperty("token", out var token))
            {
                _token = token.GetString();
                Username = username;
                return (true, null);
            }
            return (false, doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() : $"Sign-in failed ({(int)res.StatusCode}).");
        }
        catch
        {
            return (false, null);
        }
    }

    public Task<string> GetDevicesAsync() => GetAsync("/api/devices");

    public Task<string> GetHistoryDayAsync(string deviceId, string date)
        => GetAsync($"/api/devices/{Uri.EscapeDataString(deviceId)}/history?date={date}");

    public Task<string> GetHistoryRangeAsync(string deviceId, string start, string end)
        => GetAsync($"/api/devices/{Uri.EscapeDataString(deviceId)}/range?start={start}&end={end}");

    public Task<string> GetReportAsync(string deviceId, string start, string end)
        => GetAsync($"/api/devices/{Uri.EscapeDataString(deviceId)}/report?start={start}&end={end}");

    public Task<string> GetNotificationsAsync(string? deviceId = null, string? date = null)
    {
        string query = deviceId != null ? "device_id=" + Uri.EscapeDataString(deviceId) : "";
        if (date != null) query += (query.Length > 0 ? "&" : "") + "date=" + date;
        return GetAsync("/api/notifications" + (query.Length > 0 ? "?" + query : ""));
    }

    /// <summary>Throws on failure; the callers catch.</summary>
    public Task MarkNotificationReadAsync(int id) => PostAsync($"/api/notifications/{id}/read");

    public Task MarkAllNotificationsReadAsync() => PostAsync("/api/notifications/read-all");

    /// <summary>
    /// Returns the body, or "" on any failure, so every view takes its own empty path instead of
    /// catching.
    /// </summary>
    private async Task<string> GetAsync(string path)
    {
        try
        {
            using var res = await Http.SendAsync(Request(HttpMethod.Get, path));
            return res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync() : "";
        }
        catch
        {
            return "";
        }
    }

    private async Task PostAsync(string path)
    {
        using var res = await Http.SendAsync(Request(HttpMethod.Post, path));
        res.EnsureSuccessStatusCode();
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, _baseUrl + path);
        if (_token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return req;
    }

    public static void SaveCredentials(string username, string password)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialsPath)!);
            File.WriteAllText(CredentialsPath, JsonSerializer.Serialize(new { username, password }));
        }
        catch { }
    }

    /// <summary>Returns (null, null) when nothing readable is saved.</summary>
    public static (string? user, string? pass) LoadSavedCredentials()
    {
        try
        {
            if (!File.Exists(CredentialsPath)) return (null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(CredentialsPath));
            return (doc.RootElement.GetProperty("username").GetString(), doc.RootElement.GetProperty("password").GetString());
        }
        catch
        {
            return (null, null);
        }
    }

    public static void ClearCredentials()
    {
        try { File.Delete(CredentialsPath); } catch { }
    }
}
