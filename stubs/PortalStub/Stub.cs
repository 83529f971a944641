// Stand-in for the school portal and a kiosk's local server (see Program.cs): its state, hubs,
// discovery responder and endpoints.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace PortalStub;

public class StubUser
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string SchoolCode { get; set; } = "";
    public string SchoolFullName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LocationName { get; set; } = "";
    public string Il { get; set; } = "";
    public string Ilce { get; set; } = "";
}

public class StubAnnouncement
{
    public int Id { get; set; }
    public Guid GuidId { get; set; }
    public int ClientId { get; set; }
    public string StudentFullName { get; set; } = "";
    public DateTime ProcessDate { get; set; }
    public string SoundUrl { get; set; } = "";
    public DateTime? ForverdedDate { get; set; }
    public DateTime? AnnouncementDate { get; set; }
    public bool Kiosk { get; set; }
    /// <summary>
    /// Each report as "channel:kind", e.g. "portal:forverded" or "kiosk:success".
    /// </summary>
    public List<string> Reports { get; } = new();

    public void Record(string channel, bool success)
    {
        lock (Reports) Reports.Add($"{channel}:{(success ? "success" : "forverded")}");
        if (success) AnnouncementDate = DateTime.Now; else ForverdedDate = DateTime.Now;
    }
}

public record AnnounceRequest(string StudentFullName, int? ClientId, double? AgeMinutes, string? Event, string? Target, bool? Push, Guid? GuidId);
public record ReportRequest(int StudentMovementId, int ClientId, Guid? GuidId);

public class StubState
{
    public required List<StubUser> Users { get; init; }
    public ConcurrentDictionary<int, StubAnnouncement> Announcements { get; } = new();
    public ConcurrentDictionary<int, string> SavedSettings { get; } = new();
    public ConcurrentDictionary<string, HubCallerContext> PortalConnections { get; } = new();
    private int _lastId;
    public int NextId() => Interlocked.Increment(ref _lastId);

    /// <summary>
    /// The token is derived from the user's credentials, so it survives a restart of the stand-in.
    /// </summary>
    public static string TokenFor(StubUser user) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"stub:{user.Id}:{user.UserName}:{user.Password}")));

    public StubUser? UserForToken(string? token) =>
        string.IsNullOrEmpty(token) ? null : Users.FirstOrDefault(u => TokenFor(u) == token);

    /// <summary>
    /// The JSON string that the hubs hand out: portal announcements carry TR local time, kiosk ones
    /// the kiosk's local time, both without an offset.
    /// </summary>
    public string ListJson(int clientId, bool kiosk) =>
        JsonSerializer.Serialize(Announcements.Values.Where(a => a.ClientId == clientId && a.Kiosk == kiosk).OrderBy(a => a.Id), JsonSerializerOptions.Web);
}

public class PortalHub(StubState state) : Hub
{
    public override Task OnConnectedAsync()
    {
        var user = state.UserForToken(Context.GetHttpContext()?.Request.Query["token"]);
        Console.WriteLine($"[hub /prosocket] bağlandı: {(user?.UserName ?? "GEÇERSİZ TOKEN")}");
        if (user is null) throw new HubException("Geçersiz token");
        state.PortalConnections[Context.ConnectionId] = Context;
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.PortalConnections.TryRemove(Context.ConnectionId, out _);
        return base.OnDisconnectedAsync(exception);
    }

    public string AnnouncementListToCurrentDate(int clientId)
    {
        Console.WriteLine($"[hub /prosocket] AnnouncementListToCurrentDate({clientId})");
        return state.ListJson(clientId, kiosk: false);
    }
}

public class KioskHub(StubState state) : Hub
{
    public string AnnouncementListToCurrentDate(int clientId)
    {
        Console.WriteLine($"[hub /signalr] AnnouncementListToCurrentDate({clientId})");
        return state.ListJson(clientId, kiosk: true);
    }

    public void ReportAnnouncementForverded(Guid guidId, int clientId) => Report(guidId, clientId, success: false);

    public void ReportAnnouncementSuccess(Guid guidId, int clientId) => Report(guidId, clientId, success: true);

    private void Report(Guid guidId, int clientId, bool success)
    {
        Console.WriteLine($"[hub /signalr] ReportAnnouncement{(success ? "Success" : "Forverded")}({guidId}, {clientId})");
        var a = state.Announcements.Values.FirstOrDefault(x => x.GuidId == guidId);
        a?.Record("kiosk", success);
    }
}

/// <summary>
/// Answers SOLVEREN_DISCOVER broadcasts on UDP 5501 with the kiosk's own address.
/// </summary>
public class DiscoveryResponder(string kioskAddress) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5501));
        var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "SOLVEREN_TERMINAL", host = kioskAddress, port = 5500, displayName = "Stub Kiosk" }));
        while (!stoppingToken.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await udp.ReceiveAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            var text = Encoding.UTF8.GetString(received.Buffer);
            Console.WriteLine($"[udp 5501] {received.RemoteEndPoint}: {text}");
            if (text == "SOLVEREN_DISCOVER")
                await udp.SendAsync(reply, received.RemoteEndPoint, stoppingToken);
        }
    }
}

public static class Stub
{
    private const int TrUtcOffsetHours = 3;

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var config = builder.Configuration;
        var port = config.GetValue("port", 5080);
        var kiosk = config["kiosk"];
        var clockSkew = config.GetValue("clock-skew", 0.0);
        var updatePackage = config["update-package"];
        var updateVersion = config["update-version"];
        var usersPath = Path.Combine(AppContext.BaseDirectory, config["users"] ?? "users.json");

        var state = new StubState { Users = JsonSerializer.Deserialize<List<StubUser>>(File.ReadAllText(usersPath), JsonSerializerOptions.Web)! };
        builder.Services.AddSingleton(state);
        builder.Services.AddSignalR();
        var urls = $"http://127.0.0.1:{port}";
        if (!string.IsNullOrEmpty(kiosk))
        {
            urls += $";http://{kiosk}:5500";
            builder.Services.AddHostedService(_ => new DiscoveryResponder(kiosk));
        }
        builder.WebHost.UseUrls(urls);

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString}");
            await next();
        });
        app.MapHub<PortalHub>("/prosocket");
        app.MapHub<KioskHub>("/signalr");

        StubUser? Authorized(HttpRequest request) =>
            state.UserForToken(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

        app.MapPost("/api/Auth/loginClientV2", (LoginRequest req) =>
        {
            var user = state.Users.FirstOrDefault(u => u.UserName == req.Username);
            if (user is null || user.Password != req.Password)
                return Results.Json(new { success = false, errorMessage = "Kullanıcı adı veya şifre hatalı.", returnData = (object?)null });
            return Results.Json(new
            {
                success = true,
                errorMessage = (string?)null,
                returnData = new { user.Id, user.UserName, token = StubState.TokenFor(user), user.SchoolCode, user.SchoolFullName, user.DisplayName, user.LocationName, user.Il, user.Ilce }
            });
        });

        app.MapGet("/api/client/ClientInfo", (HttpRequest request, string? clientType, int id) =>
        {
            var user = Authorized(request);
            if (user is null) return Results.Unauthorized();
            return Results.Json(new { success = true, message = "", data = new { user.Id, clientType, user.DisplayName, user.SchoolCode, settings = state.SavedSettings.GetValueOrDefault(user.Id) } });
        });

        app.MapPost("/api/Client/saveSettings", (HttpRequest request, SaveSettingsRequest req) =>
        {
            if (Authorized(request) is null) return Results.Unauthorized();
            state.SavedSettings[req.ClientId] = req.Data ?? "";
            return Results.Json(new { success = true });
        });

        app.MapGet("/api/time", () => DateTime.UtcNow.AddHours(TrUtcOffsetHours).AddSeconds(clockSkew).ToString("dd.MM.yyyy HH:mm:ss"));

        app.MapPost("/api/anons/AnnouncementIsForverded", (HttpRequest request, ReportRequest req) => PortalReport(request, req, success: false));
        app.MapPost("/api/anons/AnnouncementIsSuccess", (HttpRequest request, ReportRequest req) => PortalReport(request, req, success: true));

        IResult PortalReport(HttpRequest request, ReportRequest req, bool success)
        {
            if (Authorized(request) is null) return Results.Unauthorized();
            if (!state.Announcements.TryGetValue(req.StudentMovementId, out var a)) return Results.Json(new { success = false, errorMessage = "Anons bulunamadı" });
            a.Record("portal", success);
            return Results.Json(new { success = true });
        }

        app.MapGet("/api/update/latest", (HttpRequest request, string? platform) =>
            string.IsNullOrEmpty(updatePackage) || string.IsNullOrEmpty(updateVersion)
                ? Results.Json(new { version = (string?)null, downloadUrl = (string?)null })
                : Results.Json(new { version = updateVersion, downloadUrl = $"{request.Scheme}://{request.Host}/api/update/package" }));

        app.MapGet("/api/update/package", () =>
            string.IsNullOrEmpty(updatePackage) ? Results.NotFound() : Results.File(File.ReadAllBytes(updatePackage), "application/zip", "update.zip"));

        app.MapGet("/stub/sound/{id:int}.wav", (int id) => Results.File(Wav(440 + 20 * (id % 10)), "audio/wav"));

        app.MapGet("/stub/announcements", () => Results.Json(state.Announcements.Values.OrderBy(a => a.Id)));

        // Sends (or with push=false only stores, for the history) an announcement; age shifts its
        // ProcessDate into the past.
        app.MapPost("/stub/announce", async (HttpRequest request, AnnounceRequest req) =>
        {
            bool toKiosk = string.Equals(req.Target, "kiosk", StringComparison.OrdinalIgnoreCase);
            var id = state.NextId();
            var age = TimeSpan.FromMinutes(req.AgeMinutes ?? 0);
            var a = new StubAnnouncement
            {
                Id = id,
                GuidId = req.GuidId ?? Guid.NewGuid(),
                ClientId = req.ClientId ?? 1,
                StudentFullName = req.StudentFullName,
                ProcessDate = DateTime.SpecifyKind((toKiosk ? DateTime.Now : DateTime.UtcNow.AddHours(TrUtcOffsetHours)) - age, DateTimeKind.Unspecified),
                SoundUrl = $"{request.Scheme}://{request.Host}/stub/sound/{id}.wav",
                Kiosk = toKiosk
            };
            state.Announcements[id] = a;
            if (req.Push != false)
            {
                var json = JsonSerializer.Serialize(a, JsonSerializerOptions.Web);
                var clients = toKiosk ? app.Services.GetRequiredService<IHubContext<KioskHub>>().Clients : app.Services.GetRequiredService<IHubContext<PortalHub>>().Clients;
                await clients.All.SendAsync(toKiosk ? "receiveAnnouncement" : req.Event ?? "receiveAnnouncement", json);
            }
            return Results.Json(a);
        });

        // Drops every socket server connection, as an outage would; the program reconnects.
        app.MapPost("/stub/drop", () =>
        {
            foreach (var connection in state.PortalConnections.Values) connection.GetHttpContext()?.Abort();
            return Results.Ok();
        });

        app.MapPost("/stub/restart", async (string? target) =>
        {
            var clients = string.Equals(target, "kiosk", StringComparison.OrdinalIgnoreCase)
                ? app.Services.GetRequiredService<IHubContext<KioskHub>>().Clients
                : app.Services.GetRequiredService<IHubContext<PortalHub>>().Clients;
            await clients.All.SendAsync("restartApp", true);
            return Results.Ok();
        });

        return app;
    }

    /// <summary>
    /// One second of a sine tone, 16-bit mono PCM at 16 kHz.
    /// </summary>
    private static byte[] Wav(int frequency)
    {
        const int rate = 16000;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + rate * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(rate * 2);
        for (int i = 0; i < rate; i++)
            w.Write((short)(Math.Sin(2 * Math.PI * frequency * i / rate) * 8000));
        w.Flush();
        return ms.ToArray();
    }
}

public record LoginRequest(string Username, string Password);
public record SaveSettingsRequest(int ClientId, string? Data);
