// Stand-in for the telemetry server that OceanRemote Monitor talks to, which is outside code that
// cannot be had here. It serves the API the program's ApiService calls, computing every answer
// from a data file of its own format (users, devices, readings and notifications, with times given
// in minutes before the server started). Tokens and read flags live in memory only.
//   dotnet run --project stubs/TelemetryServer -- --data stubs/TelemetryServer/sample-data.json --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace TelemetryServer;

public record DataFile(List<User> Users, List<Device> Devices, List<ReadingRow> Readings, List<NotificationRow> Notifications);
public record User(string Username, string Password);
public record Device(string DeviceId, string Name);
public record ReadingRow(string DeviceId, double MinutesAgo, double Temperature);
public record NotificationRow(int Id, string DeviceId, string Message, double? Temperature, double? Threshold, double MinutesAgo, bool IsRead);
public record LoginBody(string? Username, string? Password);

public static class Server
{
    private record Reading(string DeviceId, DateTime Time, double Temperature);

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the server from "--data FILE" and the host's own arguments, such as --urls.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string dataPath = builder.Configuration["data"] ?? throw new ArgumentException("--data FILE is required");
        var data = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(dataPath),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;

        var started = DateTime.UtcNow;
        var readings = data.Readings
            .Select(r => new Reading(r.DeviceId, started.AddMinutes(-r.MinutesAgo), r.Temperature))
            .OrderBy(r => r.Time).ToList();
        var tokens = new ConcurrentDictionary<string, string>();
        var isRead = new ConcurrentDictionary<int, bool>(data.Notifications.ToDictionary(n => n.Id, n => n.IsRead));

        static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // A reading belongs to the server's local date of its timestamp.
        static DateOnly LocalDate(DateTime utc) => DateOnly.FromDateTime(utc.ToLocalTime());
        static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        IEnumerable<IGrouping<DateOnly, Reading>> Days(string id, DateOnly start, DateOnly end) => readings
            .Where(r => r.DeviceId == id && LocalDate(r.Time) >= start && LocalDate(r.Time) <= end)
            .GroupBy(r => LocalDate(r.Time));

        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (ctx.Request.Path != "/api/login" &&
                !(auth.StartsWith("Bearer ") && tokens.ContainsKey(auth["Bearer ".Length..])))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { error = "Unauthorized" });
                return;
            }
            await next();
        });

        app.MapPost("/api/login", (LoginBody body) =>
        {
            if (!data.Users.Any(u => u.Username == body.Username && u.Password == body.Password))
                return Results.Json(new { error = "Invalid username or password" }, statusCode: 401);
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = body.Username!;
            return Results.Ok(new { token });
        });

        // Online when the newest reading is at most 10 minutes old at the time of the request.
        app.MapGet("/api/devices", () => new
        {
            devices = data.Devices.Select(d =>
            {
                var last = readings.LastOrDefault(r => r.DeviceId == d.DeviceId);
                bool online = last != null && DateTime.UtcNow - last.Time <= TimeSpan.FromMinutes(10);
                return new
                {
                    device_id = d.DeviceId,
                    name = d.Name,
                    status = online ? "online" : "offline",
                    temperature = last?.Temperature,
                    timestamp = last != null ? Iso(last.Time) : null,
                };
            }),
        });

        app.MapGet("/api/devices/{id}/history", (string id, DateOnly date) =>
        {
            var day = Days(id, date, date).SelectMany(g => g).ToList();
            return new
            {
                timestamps = day.Select(r => Iso(r.Time)),
                temperatures = day.Select(r => r.Temperature),
                data = day.Select(r => new { timestamp = Iso(r.Time), temperature = r.Temperature }),
            };
        });

        app.MapGet("/api/devices/{id}/range", (string id, DateOnly start, DateOnly end) => new
        {
            days = Days(id, start, end).Select(g => new { date = Day(g.Key), avg = Math.Round(g.Average(r => r.Temperature), 2) }),
        });

        app.MapGet("/api/devices/{id}/report", (string id, DateOnly start, DateOnly end) => new
        {
            days = Days(id, start, end).Select(g => new
            {
                date = Day(g.Key),
                timestamps = g.Select(r => Iso(r.Time)),
                temperatures = g.Select(r => r.Temperature),
            }),
        });

        app.MapGet("/api/notifications", ([FromQuery(Name = "device_id")] string? deviceId, DateOnly? date) => new
        {
            notifications = data.Notifications
                .Select(n => (n, created: started.AddMinutes(-n.MinutesAgo)))
                .Where(x => (deviceId == null || x.n.DeviceId == deviceId) && (date == null || LocalDate(x.created) == date))
                .OrderByDescending(x => x.created)
                .Select(x => new
                {
                    id = x.n.Id,
                    device_id = x.n.DeviceId,
                    device_name = data.Devices.FirstOrDefault(d => d.DeviceId == x.n.DeviceId)?.Name ?? x.n.DeviceId,
                    message = x.n.Message,
                    temperature = x.n.Temperature,
                    threshold = x.n.Threshold,
                    created_at = Iso(x.created),
                    is_read = isRead[x.n.Id],
                }),
        });

        app.MapPost("/api/notifications/{id:int}/read", (int id) =>
        {
            if (!isRead.ContainsKey(id)) return Results.Json(new { error = "Unknown notification" }, statusCode: 404);
            isRead[id] = true;
            return Results.Ok();
        });

        app.MapPost("/api/notifications/read-all", () =>
        {
            foreach (var id in isRead.Keys) isRead[id] = true;
            return Results.Ok();
        });

        return app;
    }
}
