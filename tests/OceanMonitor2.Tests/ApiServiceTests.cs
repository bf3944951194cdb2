using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using OceanMonitor2.Services;

namespace OceanMonitor2.Tests;

/// <summary>Starts the server stand-in on 127.0.0.1 with a data file written here.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    // Readings at fixed local hours two days back, so their dates do not depend on when the tests run.
    public static readonly DateTime Earlier = DateTime.Today.AddDays(-2).AddHours(10);
    /// <summary>
    /// Null until InitializeAsync has built the host, which is why DisposeAsync checks it.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// GetTempFileName creates an empty file right away; InitializeAsync overwrites it and
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _dataPath = Path.GetTempFileName();
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // The server takes each time as minutes before its own start, so a local time is turned
        // into minutes before now; the short delay before the server reads its clock shifts every
        // time by that much.
        static double Ago(DateTime local) => (DateTime.Now - local).TotalMinutes;
        // Property names are snake_case to match the server's naming policy. Device cp has 2.0 and
        // 3.0 on Earlier's day, 5.0 one day later and 3.5 two minutes ago; device ing's newest
        // reading is 45 minutes old.
        var data = new
        {
            users = new[] { new { username = "op", password = "pw" } },
            devices = new[] { new { device_id = "cp", name = "Chambre Positive" }, new { device_id = "ing", name = "Ingrédients" } },
            readings = new[]
            {
                new { device_id = "cp", minutes_ago = Ago(Earlier), temperature = 2.0 },
                new { device_id = "cp", minutes_ago = Ago(Earlier.AddHours(2)), temperature = 3.0 },
                new { device_id = "cp", minutes_ago = Ago(Earlier.AddDays(1)), temperature = 5.0 },
                new { device_id = "cp", minutes_ago = 2.0, temperature = 3.5 },
                new { device_id = "ing", minutes_ago = 45.0, temperature = 6.0 },
            },
            notifications = new[]
            {
                new { id = 1, device_id = "cp", message = "High", temperature = (double?)5.0, threshold = (double?)4.0, minutes_ago = Ago(Earlier.AddDays(1)), is_read = false },
                new { id = 2, device_id = "ing", message = "Silent", temperature = (double?)null, threshold = (double?)null, minutes_ago = 30.0, is_read = false },
            },
        };
        File.WriteAllText(_dataPath, JsonSerializer.Serialize(data));
        // Port 0 lets the OS choose a free port, and the address actually bound is read back from
        // Urls once the host has started.
        _app = TelemetryServer.Server.Create(["--data", _dataPath, "--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        File.Delete(_dataPath);
    }
}

/// <summary>
/// Only MarkOneRead_ThenAllRead changes read flags, so the other tests do not see their values
/// change.
/// </summary>
public class ApiServiceTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Produces the yyyy-MM-dd form that the server's date parameters are bound from.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

    // As LoginWindow does: the URL goes to AppSettings, then a new ApiService reads it.
    private ApiService NewApi()
    {
        AppSettings.ServerUrl = server.Url;
        return new ApiService();
    }

    /// <summary>
    /// The login is asserted here because, without a token, every GET returns "" and later
    /// assertions would fail with no clear cause.
    /// </summary>
    private async Task<ApiService> SignedIn()
    {
        var api = NewApi();
        Assert.True((await api.LoginAsync("op", "pw")).success);
        return api;
    }

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task SignIn_GoodWrongAndUnreachable()
    {
        var api = NewApi();
        // The server answers 401 with an error field, and that message is returned as it stands;
        // Username stays null because it is set only on success.
        Assert.Equal((false, "Invalid username or password"), await api.LoginAsync("op", "nope"));
        Assert.Null(api.Username);
        Assert.Equal((true, (string?)null), await api.LoginAsync("op", "pw"));
        Assert.Equal("op", api.Username);

        // Nothing is expected to listen on port 1, so the request throws, and LoginAsync turns
        // that into a null error.
        AppSettings.ServerUrl = "http://127.0.0.1:1";
        Assert.Equal((false, (string?)null), await new ApiService().LoginAsync("op", "pw"));
    }

    [Fact]
    public void SavedCredentials_SaveLoadClear()
    {
        ApiService.SaveCredentials("op", "pw");
        Assert.Equal(("op", "pw"), ApiService.LoadSavedCredentials());
        ApiService.ClearCredentials();
        // ClearCredentials deleted the file, so the File.Exists check makes Load return (null,
        // null).
        Assert.Equal((null, null), ApiService.LoadSavedCredentials());
    }

    [Fact]
    public async Task CallsBeforeSignIn_GiveEmpty()
    {
        var api = NewApi();
        // The server answers 401 without a token, and GetAsync turns any non-success status into
        // "".
        Assert.Equal("", await api.GetDevicesAsync());
        // PostAsync does not catch, so EnsureSuccessStatusCode throws on the 401.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.MarkAllNotificationsReadAsync());
    }

    [Fact]
    public async Task Devices_HaveLatestReadingAndStatus()
    {
        var devices = Parse(await (await SignedIn()).GetDevicesAsync()).GetProperty("devices").EnumerateArray().ToList();
        Assert.Equal(2, devices.Count);
        // Devices come in data-file order. cp's newest reading is 2 minutes old, within the
        // 10-minute online limit, and it gives the temperature 3.5 because readings are sorted by
        // time.
        Assert.Equal("online", devices[0].GetProperty("status").GetString());
        Assert.Equal(3.5, devices[0].GetProperty("temperature").GetDouble());
        Assert.EndsWith("Z", devices[0].GetProperty("timestamp").GetString());
        // The newest reading is 45 minutes old.
        Assert.Equal("offline", devices[1].GetProperty("status").GetString());
    }

    [Fact]
    public async Task DayHistory_InBothShapes_OldestFirst()
    {
        var root = Parse(await (await SignedIn()).GetHistoryDayAsync("cp", Day(ServerFixture.Earlier)));
        Assert.Equal([2.0, 3.0], root.GetProperty("temperatures").EnumerateArray().Select(t => t.GetDouble()));
        // Parsing a Z timestamp gives local time, so it is compared with local Earlier plus 2
        // hours. The one-minute tolerance covers the offset noted at Ago.
        var times = root.GetProperty("timestamps").EnumerateArray().Select(t => DateTime.Parse(t.GetString()!)).ToList();
        Assert.Equal(ServerFixture.Earlier.AddHours(2), times[1], TimeSpan.FromMinutes(1));
        var data = root.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(3.0, data[1].GetProperty("temperature").GetDouble());
        Assert.Equal(root.GetProperty("timestamps")[1].GetString(), data[1].GetProperty("timestamp").GetString());
    }

    [Fact]
    public async Task Range_GivesDailyAverages()
    {
        // The range covers two days. Day one averages (2.0 + 3.0) / 2 = 2.5, and day two holds
        // only 5.0. Groups follow the time-sorted readings, so the oldest day comes first.
        var days = Parse(await (await SignedIn()).GetHistoryRangeAsync("cp", Day(ServerFixture.Earlier), Day(ServerFixture.Earlier.AddDays(1))))
            .GetProperty("days").EnumerateArray().ToList();
        Assert.Equal(2, days.Count);
        Assert.Equal(Day(ServerFixture.Earlier), days[0].GetProperty("date").GetString());
        Assert.Equal(2.5, days[0].GetProperty("avg").GetDouble());
        Assert.Equal(5.0, days[1].GetProperty("avg").GetDouble());
    }

    [Fact]
    public async Task Report_GivesOneEntryPerDay()
    {
        var days = Parse(await (await SignedIn()).GetReportAsync("cp", Day(ServerFixture.Earlier), Day(ServerFixture.Earlier.AddDays(1))))
            .GetProperty("days").EnumerateArray().ToList();
        Assert.Equal(2, days.Count);
        Assert.Equal(2, days[0].GetProperty("timestamps").GetArrayLength());
        Assert.Equal([5.0], days[1].GetProperty("temperatures").EnumerateArray().Select(t => t.GetDouble()));
    }

    [Fact]
    public async Task Notifications_FilterByDeviceAndDate_NewestFirst()
    {
        var api = await SignedIn();
        List<JsonElement> Items(string json) => Parse(json).GetProperty("notifications").EnumerateArray().ToList();

        // Notification 2 was created 30 minutes ago and notification 1 about a day and a half ago,
        // so newest-first order gives [2, 1]. The device name comes from the device list.
        var all = Items(await api.GetNotificationsAsync());
        Assert.Equal([2, 1], all.Select(n => n.GetProperty("id").GetInt32()));
        Assert.Equal("Ingrédients", all[0].GetProperty("device_name").GetString());

        var byDevice = Items(await api.GetNotificationsAsync("cp"));
        Assert.Equal(1, Assert.Single(byDevice).GetProperty("id").GetInt32());

        // Notification 1 is placed on Earlier plus one day, so the filter for that date is
        // expected to return it alone.
        var byDate = Items(await api.GetNotificationsAsync(null, Day(ServerFixture.Earlier.AddDays(1))));
        Assert.Equal(1, Assert.Single(byDate).GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task MarkOneRead_ThenAllRead()
    {
        var api = await SignedIn();
        async Task<Dictionary<int, bool>> ReadFlags() => Parse(await api.GetNotificationsAsync()).GetProperty("notifications")
            .EnumerateArray().ToDictionary(n => n.GetProperty("id").GetInt32(), n => n.GetProperty("is_read").GetBoolean());

        await api.MarkNotificationReadAsync(1);
        Assert.False((await ReadFlags())[2]);
        Assert.True((await ReadFlags())[1]);
        // An unknown id gets a 404, which PostAsync turns into an exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.MarkNotificationReadAsync(99));

        await api.MarkAllNotificationsReadAsync();
        Assert.True((await ReadFlags())[2]);
    }
}
