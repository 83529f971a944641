/*
 * Keeps two SignalR hub connections, one to the central server and an optional one to a local
 * kiosk, and merges the announcements both push into one newest-first AnnouncementList that is
 * shown one item at a time. InitSignalR and InitSignalRonKiosk build the connections, and
 * ConnectSignalrServer and ConnectSignalrServerOnKiosk start them. Closed handlers, a 30-second
 * timer and network-availability events keep restarting them, and the kiosk side falls back to UDP
 * discovery and saves the host it finds. Every pushed item goes through
 * HandleIncomingAnnouncement, which reports it as forwarded, classifies it by age, drops duplicate
 * GuidIds and inserts it on the UI thread. ProcessNextPendingAnnouncement then shows the oldest
 * Pending item, reports success, counts down and marks it Displayed. After each connect, the
 * history call fills gaps. AnnouncementList is guarded by _announcementListLock and changed on the
 * UI thread, and _cts cancels every wait on dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GuerrillaNtp;
using Microsoft.AspNetCore.SignalR.Client;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Dto;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Models;
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Services;

/// <summary>
/// Expected call order is InitSignalR (and optionally InitSignalRonKiosk), then
/// ConnectSignalrServer / ConnectSignalrServerOnKiosk, then MonitorConnectionStatus; DisposeAsync
/// stops all of it and makes every later connect attempt return immediately.
/// </summary>
public class SignalRService : IAsyncDisposable
{
    /// <summary>
    /// Status events pass a user-facing text together with a ConnectionStatusType; they are raised
    /// from hub callbacks and timer threads, not from the UI thread.
    /// </summary>
    public event Action<string, ConnectionStatusType>? ServerConnectionStatusChanged;
    public event Action<string, ConnectionStatusType>? KioskConnectionStatusChanged;
    /// <summary>
    /// Raised when the queue takes an item into Processing, before the success report and the
    /// countdown.
    /// </summary>
    public event Action<ReceivedAnnouncement>? AnnouncementReceived;
    /// <summary>
    /// Always passes the same AnnouncementList instance, after it has been changed.
    /// </summary>
    public event Action<ObservableCollection<ReceivedAnnouncement>>? AnnouncementListRefreshed;
    public event Action<string>? ConsoleMessageReceived;
    /// <summary>
    /// Passes the whole seconds left on the display countdown, ending with a final 0 when the wait
    /// ends normally.
    /// </summary>
    public event Action<int>? CountdownTick;
    public event Action? RestartRequested;
    /// <summary>
    /// Raised only at the end of a queue run that displayed an item and then found nothing else
    /// Pending; a run that starts with an empty queue returns without raising it.
    /// </summary>
    public event Action? AnnouncementQueueEmpty;

    /// <summary>
    /// Replaced with a fresh instance each time InitSignalR runs, including on every tenth failed
    /// connect.
    /// </summary>
    private HubConnection? _connectionServer;
    /// <summary>
    /// Stays null while the kiosk host is unknown or the kiosk feature is off;
    /// ConnectSignalrServerOnKiosk and the timer treat null as "run discovery".
    /// </summary>
    private HubConnection? _connectionKiosk;
    /// <summary>
    /// One source shared by every delay, StartAsync and InvokeAsync in the class, so cancelling it
    /// in DisposeAsync ends all pending waits and loops.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Counts server connect attempts since the last success; reset to 0 by a successful StartAsync
    /// and by the Reconnected event.
    /// </summary>
    private int _connectedRetryCount;
    /// <summary>
    /// 0/1 flag flipped with Interlocked.Exchange so only one kiosk connect/discovery run is active
    /// at a time.
    /// </summary>
    private int _isKioskConnecting;
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Checked by every handler, loop and timer tick so that nothing reconnects once DisposeAsync
    /// has begun.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Newest item at index 0, oldest at the end; capped at MaxAnnouncementCount and bound by the
    /// UI, so changes are made on the UI dispatcher.
    /// </summary>
    public ObservableCollection<ReceivedAnnouncement> AnnouncementList { get; } = new();
    /// <summary>
    /// Guards the check-then-insert and the Pending scans on AnnouncementList, which run on several
    /// threads.
    /// </summary>
    private readonly object _announcementListLock = new();
    /// <summary>
    /// Source of the countdown currently running in ProcessNextPendingAnnouncement, or null when
    /// none runs; HandleIncomingAnnouncement cancels it to cut the current display short.
    /// </summary>
    private CancellationTokenSource? _delayCts;
    /// <summary>
    /// Allows one queue run at a time, so at most one announcement is in Processing and only one
    /// countdown runs.
    /// </summary>
    private readonly SemaphoreSlim _announcementProcessLock = new(1, 1);
    private Timer? _reconnectTimer;
    /// <summary>
    /// TrimAnnouncementList drops items from the end until this count is reached.
    /// </summary>
    private const int MaxAnnouncementCount = 200;

    /// <summary>
    /// Sunucu TR yerel saat (UTC+3) üretir; ProcessDate bu dönüşümsüz buna göre
    /// yorumlanmalı. TR saati UTC'den 3 saat ileri olduğu için karşılaştırma
    /// öncesi bu sabit düşülür (TR_UTC_OFFSET_HOURS = 3).
    /// </summary>
    private const int ServerTrUtcOffsetHours = 3;

    /// <summary>
    /// Age of a server announcement. The fixed offset is subtracted before comparing against
    /// UtcNow, e.g. ProcessDate 12:00 becomes 09:00 UTC, and at UtcNow 09:12 the result is 12
    /// minutes.
    /// </summary>
    private static TimeSpan ElapsedSinceServerProcessDate(DateTime processDate)
    {
        // Anonsun yaşı: şimdiki UTC zamanı ile sunucu ProcessDate'i (TR saatinden
        // UTC'ye çevrilmiş).
        var serverInterpreted = DateTime.SpecifyKind(processDate, DateTimeKind.Unspecified).AddHours(-ServerTrUtcOffsetHours);
        // The result is negative when ProcessDate lies in the future, which the 10-minute checks
        // count as recent.
        return DateTime.UtcNow - serverInterpreted;
    }
    private readonly ClientService _clientService;

    public SignalRService(ClientService clientService)
    {
        _clientService = clientService;
    }

    /// <summary>
    /// Certificate callback for both hub connections: a certificate with no policy errors passes;
    /// one with errors passes only when the request URI is a loopback address.
    /// </summary>
    private static bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        // Self-signed sertifika yalnızca yerel (loopback) adreslerde kabul edilir
        return request.RequestUri is not null && request.RequestUri.IsLoopback;
    }

    /// <summary>
    /// Builds the server hub URL: the client identity is serialized to JSON and sent URL-escaped in
    /// the client query parameter, next to the token.
    /// </summary>
    private string BuildServerUrl()
    {
        // Missing client fields become empty strings and ClientId becomes 0, so the JSON always
        // carries every property.
        var clientModel = new ClientModel
        {
            Username = AppVariable.Client?.UserName ?? "",
            DesktopName = Environment.MachineName,
            SchoolCode = AppVariable.Client?.SchoolCode ?? "",
            SchoolFullName = AppVariable.Client?.SchoolFullName ?? "",
            DisplayName = AppVariable.Client?.DisplayName ?? "",
            ClientId = AppVariable.Client?.Id ?? 0,
            LocationName = AppVariable.Client?.LocationName ?? "",
            Il = AppVariable.Client?.Il ?? "",
            Ilce = AppVariable.Client?.Ilce ?? ""
        };
        var clientJson = JsonSerializer.Serialize(clientModel);
        var appUrl = Settings.SocketUrl;
        var token = AppVariable.Client?.Token ?? "";
        // The token is appended as it is, without escaping, after the escaped client JSON.
        return $"{appUrl}/prosocket?client={Uri.EscapeDataString(clientJson)}&token={token}";
    }

    /// <summary>
    /// Returns null when the host setting is blank or reduces to nothing; callers read null as
    /// "host unknown, discovery needed".
    /// </summary>
    private string? BuildKioskUrl()
    {
        var host = (GlobalSettings.AppSetting.SocketUrlOnKiosk ?? "").Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            Log.CalismaLogu("Kiosk host bos — BuildKioskUrl atlandi (discovery devreye girecek)", "BuildKioskUrl");
            return null;
        }

        var normalized = host;
        if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            normalized = normalized.Substring(7);
        else if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            normalized = normalized.Substring(8);
        normalized = normalized.TrimEnd('/');
        // The check is portIdx > 0, so a colon at position 0 is not treated as a port separator.
        var portIdx = normalized.IndexOf(':');
        if (portIdx > 0) normalized = normalized.Substring(0, portIdx);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            Log.HataLoguYaz($"Kiosk host gecersiz: '{host}'", "BuildKioskUrl");
            return null;
        }

        // Unlike the server URL, the kiosk client model carries no Il/Ilce fields.
        var clientModel = new ClientModel
        {
            Username = AppVariable.Client?.UserName ?? "",
            DesktopName = Environment.MachineName,
            SchoolCode = AppVariable.Client?.SchoolCode ?? "",
            SchoolFullName = AppVariable.Client?.SchoolFullName ?? "",
            DisplayName = AppVariable.Client?.DisplayName ?? "",
            ClientId = AppVariable.Client?.Id ?? 0,
            LocationName = AppVariable.Client?.LocationName ?? ""
        };
        var clientJson = JsonSerializer.Serialize(clientModel);
        var token = AppVariable.Client?.Token ?? "";
        // The kiosk URL is always plain http with the fixed port 5500 and the /signalr path,
        // whatever scheme or port the setting held.
        return $"http://{normalized}:5500/signalr?client={Uri.EscapeDataString(clientJson)}&token={token}";
    }

    /// <summary>
    /// Builds the server connection without starting it; ConnectSignalrServer must be called
    /// afterwards. Calling it again replaces _connectionServer and registers the handlers again on
    /// the new instance.
    /// </summary>
    public void InitSignalR()
    {
        var url = BuildServerUrl();

        // Automatic reconnect retries after 0, 2, 5, 10 and 10 seconds; once those five attempts
        // fail the client stops and raises Closed, which hands over to the slower retry below.
        _connectionServer = new HubConnectionBuilder()
            .WithUrl(url, options =>
            {
                // The token is sent both through AccessTokenProvider and as an explicit
                // Authorization header.
                options.AccessTokenProvider = () => Task.FromResult<string?>(AppVariable.Client?.Token);
                // Token Authorization header'ında Bearer olarak, okul kodu
                // SchoolCode header'ında gönderilir.
                if (AppVariable.Client?.Token != null)
                    options.Headers.Add("Authorization", $"Bearer {AppVariable.Client.Token}");
                if (AppVariable.Client?.SchoolCode != null)
                    options.Headers.Add("SchoolCode", AppVariable.Client.SchoolCode);
                // Self-signed SSL sertifikası varsa bypass için (localhost/HTTPS)
                options.HttpMessageHandlerFactory = handler =>
                {
                    // The custom callback is set only when the pipeline passes an
                    // HttpClientHandler; any other handler is returned unchanged.
                    if (handler is HttpClientHandler httpHandler)
                    {
                        httpHandler.ServerCertificateCustomValidationCallback =
                            ValidateServerCertificate;
                    }
                    return handler;
                };
            })
            .WithAutomaticReconnect(new TimeSpan[]
            {
                TimeSpan.Zero, // Anında yeniden bağlan
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(10)
            })
            .Build();

        // Fires when the connection stops for good: it reports Disconnected, waits 5 seconds and
        // tries again unless dispose cancelled the wait or the connection is no longer
        // Disconnected.
        _connectionServer.Closed += async (error) =>
        {
            Log.CalismaLogu($"connectionServer Closed: {error?.Message}", "SignalRService.Closed");
            ServerConnectionStatusChanged?.Invoke("Bağlantı Koptu", ConnectionStatusType.Disconnected);
            try
            {
                await Task.Delay(5000, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            // Checking the state after the delay skips the retry when the timer or the network
            // handler has already reconnected in the meantime.
            if (_connectionServer?.State == HubConnectionState.Disconnected && !_isDisposed)
            {
                await ConnectSignalrServer();
            }
        };

        // Only reports status; the SignalR client itself runs the reconnect attempts.
        _connectionServer.Reconnecting += (error) =>
        {
            Log.CalismaLogu($"Yeniden bağlanıyor: {error?.Message}", "SignalRService.Reconnecting");
            ServerConnectionStatusChanged?.Invoke("Bağlanıyor...", ConnectionStatusType.Reconnecting);
            ConsoleMessageReceived?.Invoke("Sunucu bağlantısı yeniden kuruluyor...");
            return Task.CompletedTask;
        };

        // After an automatic reconnect, announcements missed while offline are pulled with the
        // history call.
        _connectionServer.Reconnected += async (connectionId) =>
        {
            Log.CalismaLogu($"Yeniden bağlandı: {connectionId}", "SignalRService.Reconnected");
            // Resetting the counter here keeps the every-tenth-attempt rebuild in
            // ConnectSignalrServer from firing because of older failures.
            _connectedRetryCount = 0;
            ServerConnectionStatusChanged?.Invoke("Bağlandı", ConnectionStatusType.Connected);
            await AnnouncementListToCurrentDate();
        };

        RegisterServerHandlers();

        // Ağ değişikliği izle — kablosuz ağlar arası geçişte (WiFi adapter'ı değişince)
        // bağlantı reset edilmiş olabilir; reconnect beklemeden tetikle.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        // Removing the handler first keeps the subscription single, because InitSignalR runs again
        // on every tenth failed connect.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    /// <summary>
    /// Sunucu hub'ından gelen anons ve restart olaylarını bağlar.
    /// </summary>
    private void RegisterServerHandlers()
    {
        // Handlers are bound to whichever connection InitSignalR has just built.
        if (_connectionServer is null) return;

        // `receiveAnnouncementOrj`: sunucu pushi düz ReceivedAnnouncement olarak JSON deserialize ediliyor.
        _connectionServer.On<string>("receiveAnnouncementOrj", async (data) =>
        {
            try
            {
                // This path and SendAnonsBilgisiGonder deserialize here and report "forwarded" to
                // ClientService themselves, then pass alreadyForwarded: true so
                // HandleIncomingAnnouncement does not report a second time.
                var announcement = JsonSerializer.Deserialize<ReceivedAnnouncement>(data, _jsonOptions);
                if (announcement is null) return;

                // Source "Server" makes HandleIncomingAnnouncement judge age through
                // ElapsedSinceServerProcessDate.
                announcement.Source = "Server";
                announcement.ForverdedDate = DateTime.Now;

                // A failed forwarded report is only logged; the announcement is still queued.
                try
                {
                    if (AppVariable.Client is not null)
                        await _clientService.AnnouncementIsForverded(
                            announcement.Id, AppVariable.Client.Id, AppVariable.Client.Token, announcement.GuidId);
                }
                catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "receiveAnnouncementOrj.Forverded"); }

                Log.EventLogu($"receiveAnnouncementOrj alındı: {announcement.StudentFullName}", "SignalRService");
                await HandleIncomingAnnouncement(announcement, alreadyForwarded: true);
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "receiveAnnouncementOrj"); }
        });

        // Deserialization, forwarded reporting and Source tagging all happen inside
        // HandleIncomingAnnouncement(string, ...).
        _connectionServer.On<string>("receiveAnnouncement", async (data) =>
        {
            try
            {
                await HandleIncomingAnnouncement(data, alreadyForwarded: false, source: "Server");
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "receiveAnnouncement"); }
        });

        // Same steps as receiveAnnouncementOrj, under another hub method name, without the receipt
        // log line.
        _connectionServer.On<string>("SendAnonsBilgisiGonder", async (data) =>
        {
            try
            {
                var announcement = JsonSerializer.Deserialize<ReceivedAnnouncement>(data, _jsonOptions);
                if (announcement is null) return;

                announcement.Source = "Server";
                announcement.ForverdedDate = DateTime.Now;

                try
                {
                    if (AppVariable.Client is not null)
                        await _clientService.AnnouncementIsForverded(
                            announcement.Id, AppVariable.Client.Id, AppVariable.Client.Token, announcement.GuidId);
                }
                catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "SendAnonsBilgisiGonder.Forverded"); }

                // The item reaches the shared queue like every other server announcement.
                await HandleIncomingAnnouncement(announcement, alreadyForwarded: true);
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "SendAnonsBilgisiGonder"); }
        });

        // Messages on "anons" are received and discarded.
        _connectionServer.On<string>("anons", (_) => { });

        // Sunucudan gelen restart komutu: sadece true gelirse RestartRequested fırlatılır.
        _connectionServer.On<bool>("restartApp", (shouldRestart) =>
        {
            // A false value is ignored; only true raises RestartRequested.
            if (shouldRestart)
            {
                Log.EventLogu("restartApp komutu alındı", "SignalRService");
                RestartRequested?.Invoke();
            }
        });
    }

    /// <summary>
    /// Builds the kiosk connection without starting it. It returns and leaves _connectionKiosk as
    /// it was when the feature is off or no host is known. No automatic reconnect is set up, so
    /// every kiosk drop goes through Closed.
    /// </summary>
    public void InitSignalRonKiosk()
    {
        // Kiosk Anons Özelliği kapalıysa bağlantı kurma
        if (!GlobalSettings.AppSetting.AnonsIcinKioskBaglan)
        {
            return;
        }

        // A null URL here is the normal "discovery has not run yet" case, not an error.
        var kioskUrl = BuildKioskUrl();
        // Host bos (discovery henuz calismadi) → connectionKiosk = null kalir,
        // connection kurma sirasi discovery yapar ve SocketUrl/host sonucu kaydeder.
        if (string.IsNullOrEmpty(kioskUrl))
        {
            Log.CalismaLogu("InitSignalRonKiosk: host bilinmiyor, HubConnection olusturulmadi. Discovery beklenecek.", "InitSignalRonKiosk");
            return;
        }
        // ConnectSignalrServerOnKiosk calls this method again with a new host after discovery, so
        // each call builds a separate connection with its own handlers.
        _connectionKiosk = new HubConnectionBuilder()
            .WithUrl(kioskUrl, options =>
            {
                // No SchoolCode header is sent to the kiosk, unlike the server connection.
                options.AccessTokenProvider = () => Task.FromResult<string?>(AppVariable.Client?.Token);
                if (AppVariable.Client?.Token != null)
                    options.Headers.Add("Authorization", $"Bearer {AppVariable.Client.Token}");
                options.HttpMessageHandlerFactory = handler =>
                {
                    if (handler is HttpClientHandler httpHandler)
                    {
                        httpHandler.ServerCertificateCustomValidationCallback =
                            ValidateServerCertificate;
                    }
                    return handler;
                };
            })
            .Build();

        // Kiosk Closed handler'ı
        _connectionKiosk.Closed += async (error) =>
        {
            // Retries every 6 seconds until the kiosk is connected, the feature is switched off or
            // the service is disposed; each try may run discovery.
            KioskConnectionStatusChanged?.Invoke("Kiosk Bağlantısı Koptu", ConnectionStatusType.Disconnected);
            Log.CalismaLogu($"connectionKiosk Closed: {error?.Message}", "SignalRService.KioskClosed");
            while (!_isDisposed && GlobalSettings.AppSetting.AnonsIcinKioskBaglan && _connectionKiosk?.State != HubConnectionState.Connected)
            {
                try
                {
                    // Cancellation of _cts during dispose ends the loop here.
                    await Task.Delay(6000, _cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                if (_isDisposed) return;
                // Another path (timer or an earlier loop) may already have connected during the
                // delay.
                if (_connectionKiosk?.State == HubConnectionState.Connected) break;
                // ConnectSignalrServerOnKiosk returns at once while another run holds
                // _isKioskConnecting, so overlapping loops do not start parallel connects.
                try { await ConnectSignalrServerOnKiosk(); }
                catch (Exception ex)
                {
                    Log.HataLoguYaz(ex.Message, "SignalRService.KioskClosed");
                }
            }
        };

        // Kiosk Handlers (Event names already standardized on Kiosk/Server)
        _connectionKiosk.On<string>("receiveAnnouncement", async (data) =>
        {
            try
            {
                // Kiosk items are tagged "Kiosk", so their forwarded/success reports go back over
                // the kiosk hub and their age uses local time.
                await HandleIncomingAnnouncement(data, alreadyForwarded: false, source: "Kiosk");
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "Kiosk.receiveAnnouncement"); }
        });

        // As on the server, "anons" messages are discarded.
        _connectionKiosk.On<string>("anons", (_) => { });

        // Kiosk'tan gelen restart komutu: sadece true gelirse RestartRequested fırlatılır.
        _connectionKiosk.On<bool>("restartApp", (shouldRestart) =>
        {
            if (shouldRestart)
            {
                Log.EventLogu("restartApp komutu alındı (Kiosk)", "SignalRService");
                RestartRequested?.Invoke();
            }
        });
    }

    /// <summary>
    /// Starts the server connection, or does nothing if disposed or already connected; failures are
    /// logged and reported as Disconnected, never thrown.
    /// </summary>
    public async Task ConnectSignalrServer()
    {
        if (_isDisposed) return;
        if (_connectionServer?.State == HubConnectionState.Connected) return;

        // Incremented before the check, so the rebuild runs on attempts 10, 20, 30 and so on until
        // a connect succeeds.
        _connectedRetryCount++;
        ServerConnectionStatusChanged?.Invoke("Bağlanıyor...", ConnectionStatusType.Connecting);

        // The > 0 guard makes the modulo test fire only on real multiples of 10.
        if (_connectedRetryCount > 0 && _connectedRetryCount % 10 == 0)
        {
            Log.CalismaLogu($"10 deneme aşıldı, connection yeniden oluşturuluyor. Retry: {_connectedRetryCount}", "ConnectSignalrServer");
            // Eski connection'ı cleanup — InitSignalR yeni connection'ı güncel token ile kurar.
            try
            {
                if (_connectionServer is not null)
                    await _connectionServer.DisposeAsync();
            }
            catch { }
            // The rebuilt connection carries the current token and client fields in its URL and
            // headers.
            InitSignalR();
        }

        try
        {
            // Requires that InitSignalR has run; the same token lets dispose cancel a start still
            // in progress.
            await _connectionServer!.StartAsync(_cts.Token);
            // A successful start resets the counter, so the next rebuild needs ten fresh failures.
            _connectedRetryCount = 0;
            ServerConnectionStatusChanged?.Invoke("Bağlandı", ConnectionStatusType.Connected);
            Log.CalismaLogu("Sunucuya bağlandı", "ConnectSignalrServer");
            // Fills the list with anything missed while disconnected.
            await AnnouncementListToCurrentDate();
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz($"Retry: {_connectedRetryCount} - {ex.Message}", "ConnectSignalrServer");
            ServerConnectionStatusChanged?.Invoke("Bağlantı Hatası", ConnectionStatusType.Disconnected);
        }
    }

    /// <summary>
    /// Connects to the kiosk: first the saved host, then UDP discovery, then the discovered host.
    /// Returns early if disposed, disabled, already connected or already running.
    /// </summary>
    public async Task ConnectSignalrServerOnKiosk()
    {
        if (_isDisposed) return;
        if (!GlobalSettings.AppSetting.AnonsIcinKioskBaglan) return;
        if (_connectionKiosk?.State == HubConnectionState.Connected) return;
        // Exchange returns the previous value; 1 means another run owns the flag, and the finally
        // block below always clears it.
        if (Interlocked.Exchange(ref _isKioskConnecting, 1) == 1) return;

        try
        {
            // Mevcut host (discovery sonucu veya kayıtlı SocketUrlOnKiosk)
            var currentHost = GlobalSettings.AppSetting.SocketUrlOnKiosk;

            // 1) Mevcut host'a bağlanmayı dene — başarılıysa connection kalır.
            if (!string.IsNullOrWhiteSpace(currentHost))
            {
                // Any failure in this block, including when no connection could be built from the
                // saved host, drops through to discovery.
                KioskConnectionStatusChanged?.Invoke("Kiosk Bağlanıyor...", ConnectionStatusType.Connecting);
                try
                {
                    // Creates the connection when none exists yet.
                    if (_connectionKiosk is null) InitSignalRonKiosk();
                    await _connectionKiosk!.StartAsync(_cts.Token);
                    KioskConnectionStatusChanged?.Invoke("Kiosk Bağlandı", ConnectionStatusType.Connected);
                    Log.CalismaLogu($"Kiosk'a bağlandı: {currentHost}", "ConnectSignalrServerOnKiosk");
                    // The history fetch is not awaited, so the method returns while history still
                    // loads.
                    _ = AnnouncementListToCurrentDateOnKiosk();
                    return;
                }
                catch (Exception ex)
                {
                    Log.HataLoguYaz($"Cached host ({currentHost}) başarısız: {ex.Message}", "ConnectSignalrServerOnKiosk");
                    // Fall through to discovery
                }
            }

            // 2) Discovery — UDP 5501
            KioskConnectionStatusChanged?.Invoke("Kiosk aranıyor...", ConnectionStatusType.Reconnecting);
            Log.CalismaLogu("Kiosk discovery başlatılıyor", "ConnectSignalrServerOnKiosk");

            KioskInfo? kioskInfo = null;
            try
            {
                // Listens up to 3000 ms for a kiosk reply; an exception is logged and treated like
                // no reply.
                kioskInfo = await KioskDiscoveryService.DiscoverAsync(listenMs: 3000, ct: _cts.Token);
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz(ex.Message, "ConnectSignalrServerOnKiosk.Discovery");
            }

            // With no usable reply the run ends as Disconnected, and the Closed loop or the
            // 30-second timer tries again later.
            if (kioskInfo is null || string.IsNullOrWhiteSpace(kioskInfo.Host))
            {
                Log.CalismaLogu("Discovery yanıt vermedi", "ConnectSignalrServerOnKiosk");
                KioskConnectionStatusChanged?.Invoke("Kiosk Bağlantı Hatası", ConnectionStatusType.Disconnected);
                return;
            }

            // 3) Discovery sonucu host'u kaydet (settings persist — gelecek açılışlarda cached kullanır)
            if (!string.Equals(currentHost, kioskInfo.Host, StringComparison.OrdinalIgnoreCase))
            {
                Log.CalismaLogu($"Kiosk host güncellendi: {currentHost} → {kioskInfo.Host}", "ConnectSignalrServerOnKiosk");
                // The discovered host is saved so the next start tries it first; a save failure is
                // only logged and the new host is still used in memory.
                GlobalSettings.AppSetting.SocketUrlOnKiosk = kioskInfo.Host;
                try { GlobalSettings.SaveSettings(); } catch (Exception ex) { Log.HataLoguYaz(ex.Message, "SaveSettings"); }
            }

            // 4) Connection'ı recycle et — URL değiştiği için yenisini kur
            try
            {
                // The old connection was built for the old URL, so it is disposed and rebuilt from
                // the updated setting.
                if (_connectionKiosk is not null)
                    await _connectionKiosk.DisposeAsync();
            }
            catch { }
            // Setting null first means that if InitSignalRonKiosk builds nothing, the field stays
            // null instead of pointing at a disposed connection.
            _connectionKiosk = null;
            InitSignalRonKiosk(); // yeni URL'yi BuildKioskUrl'den alır

            // 5) Bağlantıyı tekrar dene
            try
            {
                // A failure here, including when no connection was built, is caught and reported
                // as Disconnected.
                await _connectionKiosk!.StartAsync(_cts.Token);
                KioskConnectionStatusChanged?.Invoke("Kiosk Bağlandı", ConnectionStatusType.Connected);
                Log.CalismaLogu($"Kiosk'a discovery sonrası bağlandı: {kioskInfo.Host}", "ConnectSignalrServerOnKiosk");
                _ = AnnouncementListToCurrentDateOnKiosk();
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz($"Discovery sonrası bağlantı hatası: {ex.Message}", "ConnectSignalrServerOnKiosk");
                KioskConnectionStatusChanged?.Invoke("Kiosk Bağlantı Hatası", ConnectionStatusType.Disconnected);
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns, so later runs are not locked
            // out.
            Interlocked.Exchange(ref _isKioskConnecting, 0);
        }
    }

    /// <summary>
    /// Starts a 30-second watchdog, first tick after 30 seconds. It reconnects the server when
    /// Disconnected and the kiosk when enabled and either Disconnected or never built. Calling it
    /// again replaces the timer reference.
    /// </summary>
    public void MonitorConnectionStatus()
    {
        // The async lambda runs on thread-pool timer callbacks; each tick catches and logs its own
        // errors, so an exception never leaves the callback.
        _reconnectTimer = new Timer(async _ =>
        {
            if (_isDisposed) return;
            try
            {
                // Only Disconnected triggers a reconnect; Connecting and Reconnecting are left to
                // the attempts already running.
                if (_connectionServer?.State == HubConnectionState.Disconnected)
                {
                    Log.CalismaLogu("Timer: Server disconnected, reconnecting...", "MonitorConnectionStatus");
                    await ConnectSignalrServer();
                }
                // Kiosk bağlantısı hiç kurulmadıysa (host bilinmiyor) da discovery/reconnect denenir.
                if (GlobalSettings.AppSetting.AnonsIcinKioskBaglan && (_connectionKiosk == null || _connectionKiosk.State == HubConnectionState.Disconnected))
                {
                    Log.CalismaLogu((_connectionKiosk == null ? "Timer: Kiosk connection yok (host bilinmiyor), discovery deneniyor..." : "Timer: Kiosk disconnected, reconnecting..."), "MonitorConnectionStatus");
                    // If a kiosk run is already active, the Interlocked guard makes this call
                    // return at once.
                    await ConnectSignalrServerOnKiosk();
                }
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz(ex.ToString(), "MonitorConnectionStatus");
            }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Caller must hold _announcementListLock and be on the UI thread; removes from the end, which
    /// holds the oldest items.
    /// </summary>
    private void TrimAnnouncementList()
    {
        // Example: with 203 items it removes the last three, leaving 200.
        while (AnnouncementList.Count > MaxAnnouncementCount)
        {
            AnnouncementList.RemoveAt(AnnouncementList.Count - 1);
        }
    }

    /// <summary>
    /// When the network comes back and the server is Disconnected, a connect is started without
    /// waiting for the timer; the task is not awaited and its errors stay inside
    /// ConnectSignalrServer.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (_isDisposed) return;
        if (e.IsAvailable && _connectionServer?.State == HubConnectionState.Disconnected)
        {
            _ = ConnectSignalrServer();
        }
    }

    /// <summary>
    /// Entry point for raw JSON from receiveAnnouncement on both hubs; bad JSON is logged and
    /// dropped, and a null result is ignored.
    /// </summary>
    private async Task HandleIncomingAnnouncement(string jsonData, bool alreadyForwarded, string source = "Server")
    {
        ReceivedAnnouncement? announcement;
        try
        {
            announcement = JsonSerializer.Deserialize<ReceivedAnnouncement>(jsonData, _jsonOptions);
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz(ex.ToString(), "HandleIncomingAnnouncement.Deserialize");
            return;
        }

        if (announcement is null)
            return;

        // Source must be set before the overload below, which picks the forwarding target and the
        // clock by it.
        announcement.Source = source;
        await HandleIncomingAnnouncement(announcement, alreadyForwarded);
    }

    /// <summary>
    /// Sunucu ProcessDate (TR saatinden UTC'ye çevrilmiş) ile
    /// 10 dk karşılaştırması: eski anonlar AnonsDurumu.Displayed olarak
    /// işaretlenir — sadece Pending anonlar ekran beklemesine tabidir.
    /// Kiosk path'inde ProcessDate yerel saat olarak DateTime.Now ile karşılaştırılır.
    ///
    /// Pending → bekletme süresiyle ekranda göster → Displayed.
    /// </summary>
    private async Task HandleIncomingAnnouncement(ReceivedAnnouncement announcement, bool alreadyForwarded)
    {
        // ForverdedDate — incoming kaydında hiç set edilmemişse now() atıyoruz.
        announcement.ForverdedDate ??= DateTime.Now;

        // Forward bildirimi: Kiosk anonsları kiosk hub'ına, sunucu anonsları ClientService üzerinden bildirilir.
        if (!alreadyForwarded)
            try
            {
                // Kiosk items are acknowledged over the kiosk hub and only while it is connected;
                // otherwise the skip is logged and nothing is retried later.
                if (string.Equals(announcement.Source, "Kiosk", StringComparison.OrdinalIgnoreCase))
                {
                    if (_connectionKiosk?.State == HubConnectionState.Connected && AppVariable.Client is not null)
                        await _connectionKiosk.InvokeAsync("ReportAnnouncementForverded", announcement.GuidId, AppVariable.Client.Id, _cts.Token);
                    else
                        Log.CalismaLogu($"Kiosk Forverded atlandı (bağlantı yok): GuidId={announcement.GuidId}", "HandleIncomingAnnouncement");
                }
                else if (AppVariable.Client is not null)
                    await _clientService.AnnouncementIsForverded(announcement.Id, AppVariable.Client.Id, AppVariable.Client.Token, announcement.GuidId);
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "HandleIncomingAnnouncement.Forverded"); }

        // Eski anon kontrolü — Kiosk path'inde ProcessDate kiosk yerel saati,
        // Server path'inde TR saati (UTC'ye çevrilerek karşılaştırılır). 10 dk'dan eski anon Displayed olur.
        var isKioskSource = string.Equals(announcement.Source, "Kiosk", StringComparison.OrdinalIgnoreCase);
        // Without ProcessDate the age is zero, so the item counts as new. Kiosk items compare
        // against local time, server items go through the UTC+3 conversion.
        var elapsed = announcement.ProcessDate.HasValue
            ? (isKioskSource
                ? DateTime.Now - announcement.ProcessDate.Value
                : ElapsedSinceServerProcessDate(announcement.ProcessDate.Value))
            : TimeSpan.Zero;
        // Example: an item 11 minutes old becomes Displayed and is listed but not shown; one 10
        // minutes or younger becomes Pending and enters the queue.
        announcement.Durum = elapsed > TimeSpan.FromMinutes(10) ? AnonsDurumu.Displayed : AnonsDurumu.Pending;

        // Deduplicate: aynı GuidId zaten listede varsa yeniden ekleme. Kontrol ve ekleme aynı
        // kilit altında yapılır; iki bağlantıdan aynı anda gelen kopya ikinci kez eklenmez.
        var isDuplicate = false;
        // Awaiting the UI dispatcher means isDuplicate is set before it is read below.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            lock (_announcementListLock)
            {
                // Duplicates are matched only by GuidId; the first copy stays and keeps its state.
                isDuplicate = AnnouncementList.Any(a => a.GuidId == announcement.GuidId);
                if (isDuplicate) return;
                // Inserted at index 0 to keep the list newest-first; trimming right after may drop
                // the oldest tail item.
                AnnouncementList.Insert(0, announcement);
                TrimAnnouncementList();
            }
        });
        if (isDuplicate)
        {
            Log.CalismaLogu($"Dedup: GuidId={announcement.GuidId} zaten listede, atlanıyor", "HandleIncomingAnnouncement");
            return;
        }

        // Count is read outside the lock, so it is a snapshot for the message only.
        ConsoleMessageReceived?.Invoke($"Yeni anons: {announcement.StudentFullName} (toplam: {AnnouncementList.Count})");
        AnnouncementListRefreshed?.Invoke(AnnouncementList);

        // Yeni anons geldiğinde bekleme ekranını atla (opsiyonel)
        if (GlobalSettings.AppSetting.YeniAnonsGelirseBeklemeSuresiniDikkateAlma
            && announcement.Durum == AnonsDurumu.Pending)
        {
            // Cancelling the running countdown ends the current display early, so the queue moves
            // on to the next Pending item; Displayed arrivals never cut it short.
            try { _delayCts?.Cancel(); } catch { }
        }

        // Queue processing runs in the background; if a run is already active, this one waits on
        // the semaphore.
        _ = Task.Run(async () =>
        {
            try { await ProcessNextPendingAnnouncement(); }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "HandleIncoming.ProcessQueue"); }
        });
    }

    /// <summary>
    /// Displays the oldest Pending item, reports success, runs the countdown and marks it
    /// Displayed; then repeats while Pending items remain. A run that finds nothing returns without
    /// raising AnnouncementQueueEmpty.
    /// </summary>
    private async Task ProcessNextPendingAnnouncement()
    {
        // Throws OperationCanceledException after dispose; the Task.Run wrappers of the callers
        // log it.
        await _announcementProcessLock.WaitAsync(_cts.Token);
        try
        {
            ReceivedAnnouncement? announcement;
            lock (_announcementListLock)
            {
                // Liste en yeni başta tutulur; kuyruk sırası için en eski bekleyen (sondaki) alınır.
                announcement = AnnouncementList.LastOrDefault(a => a.Durum == AnonsDurumu.Pending);
            }
            // Returning here goes through the finally and skips the hasMore check after it.
            if (announcement is null) return;

            // Hemen Processing olarak işaretle (AnonsDurumu processing)
            announcement.Durum = AnonsDurumu.Processing;
            // The state is set to Processing before the event fires, so a later run cannot pick
            // the same item.
            AnnouncementReceived?.Invoke(announcement);
            // AnnouncementDate is stamped on the UI thread because the list and its items are
            // bound to the UI.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                announcement.AnnouncementDate = DateTime.Now;
            });

            try
            {
                // The success report goes to the kiosk hub or to ClientService depending on
                // Source; a failure is only logged and the display goes on.
                if (string.Equals(announcement.Source, "Kiosk", StringComparison.OrdinalIgnoreCase))
                {
                    if (_connectionKiosk?.State == HubConnectionState.Connected && AppVariable.Client is not null)
                        await _connectionKiosk.InvokeAsync("ReportAnnouncementSuccess", announcement.GuidId, AppVariable.Client.Id, _cts.Token);
                    else
                        Log.CalismaLogu($"Kiosk Success atlandı (bağlantı yok): GuidId={announcement.GuidId}", "ProcessNext.IsSuccess");
                }
                else if (AppVariable.Client is not null)
                    await _clientService.AnnouncementIsSuccess(announcement.Id, AppVariable.Client.Id, AppVariable.Client.Token);
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "ProcessNext.IsSuccess"); }

            // Linked to _cts, so both dispose and a new-announcement cancel end the countdown.
            var delayCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // Published in the field so HandleIncomingAnnouncement can cancel this countdown while
            // it runs.
            _delayCts = delayCts;

            try
            {
                // A value of 0 or less ends the loop at once and only the final 0 tick is sent.
                var seconds = GlobalSettings.AppSetting.BilgiEkrandaBeklemeSuresi;
                var end = DateTime.UtcNow.AddSeconds(seconds);
                while (true)
                {
                    // Ceiling against a fixed end time keeps the ticks whole: with 5 seconds the
                    // ticks are 5, 4, 3, 2, 1 even if each delay runs a little long.
                    var remaining = (int)Math.Ceiling((end - DateTime.UtcNow).TotalSeconds);
                    if (remaining <= 0) break;

                    CountdownTick?.Invoke(remaining);
                    // A cancellation lands in the catch below, which skips the final 0 tick but
                    // still marks the item Displayed.
                    await Task.Delay(1000, delayCts.Token);
                }
                CountdownTick?.Invoke(0);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The field is cleared after the source is disposed, so a later Cancel call sees
                // null instead of this instance.
                delayCts.Dispose();
                _delayCts = null;
            }

            // Displayed state is set on the UI thread for the bound item.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                announcement.Durum = AnonsDurumu.Displayed;
            });
            AnnouncementListRefreshed?.Invoke(AnnouncementList);
        }
        finally
        {
            // The semaphore is released before the recursive call below, which takes it again
            // itself.
            _announcementProcessLock.Release();
        }

        // Sonraki kayıt varsa işle, yoksa kuyruk boş event'ini emit et
        bool hasMore;
        // The scan runs under the list lock because other threads may be inserting.
        lock (_announcementListLock)
        {
            hasMore = AnnouncementList.Any(a => a.Durum == AnonsDurumu.Pending);
        }
        // Each recursion handles one item, so a backlog of N Pending items nests N calls deep.
        if (hasMore)
            await ProcessNextPendingAnnouncement();
        else
        {
            ConsoleMessageReceived?.Invoke("Bekleniyor...");
            AnnouncementQueueEmpty?.Invoke();
        }
    }

    /// <summary>
    /// Fetches the client's announcement history from the server after a connect or reconnect and
    /// inserts the missing items. Items from the last 10 minutes that were never shown go to the
    /// queue. Up to three attempts, waiting 2 and then 4 seconds between them.
    /// </summary>
    private async Task AnnouncementListToCurrentDate()
    {
        // Paralel çağrılarda (Closed + Reconnected event'leri aynı anda tetiklenebilir)
        // her çağrıya unique correlationId veriyoruz ki log'larda akan ayrı akışlar görülebilsin
        var correlationId = Guid.NewGuid().ToString("N").Substring(0, 8);
        Log.CalismaLogu($"[{correlationId}] AnnouncementListToCurrentDate başlıyor", "SignalRService");
        // Skipped unless connected; the caller's next connect runs it again.
        if (_connectionServer?.State != HubConnectionState.Connected)
        {
            Log.CalismaLogu($"[{correlationId}] Atlandı: bağlantı durumu={_connectionServer?.State}", "SignalRService");
            return;
        }
        if (AppVariable.Client is null)
        {
            Log.CalismaLogu($"[{correlationId}] Atlandı: AppVariable.Client null", "SignalRService");
            return;
        }

        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Log.CalismaLogu($"[{correlationId}] InvokeAsync başlıyor (deneme {attempt}/3, ClientId={AppVariable.Client.Id})", "SignalRService");
                // The hub method returns the list as a JSON string, not a typed object.
                var json = await _connectionServer.InvokeAsync<string>("AnnouncementListToCurrentDate", AppVariable.Client.Id, _cts.Token);
                Log.CalismaLogu($"[{correlationId}] InvokeAsync tamamlandı", "SignalRService");

                // An empty reply ends the method without retrying and without raising refresh
                // events.
                if (string.IsNullOrEmpty(json))
                {
                    Log.CalismaLogu($"[{correlationId}] JSON boş veya null, çıkılıyor", "SignalRService");
                    return;
                }

                var preview = json.Length > 100 ? json.Substring(0, 100) + "..." : json;
                Log.CalismaLogu($"[{correlationId}] JSON alındı: uzunluk={json.Length}, önizleme={preview}", "SignalRService");

                // A JSON error here is caught below and counts as a failed attempt.
                var jsonList = JsonSerializer.Deserialize<List<ReceivedAnnouncement>>(json, _jsonOptions);

                if (jsonList is null)
                {
                    Log.CalismaLogu($"[{correlationId}] Deserialize sonucu null", "SignalRService");
                    return;
                }
                Log.CalismaLogu($"[{correlationId}] Deserialize başarılı: {jsonList.Count} kayıt", "SignalRService");

                // SADECE eksikleri ekle (mevcut anonsları koruyoruz — ForverdedDate/AnnouncementDate kaybolmasın)
                int addedCount = 0;
                // Sorted newest-first by Id so the insert position below only needs a forward
                // scan.
                var sortedList = jsonList.OrderByDescending(x => x.Id).ToList();
                // Koleksiyon UI thread'de ve lock altında güncellenir. Eksik kayıt, liste en yeni
                // başta kalsın diye Id sırasındaki yerine eklenir (kopukken kaçırılanlar başa).
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_announcementListLock)
                    {
                        foreach (var item in sortedList)
                        {
                            // Items whose GuidId is already listed are not replaced, so local
                            // state such as ForverdedDate and AnnouncementDate is kept.
                            if (!AnnouncementList.Any(a => a.GuidId == item.GuidId))
                            {
                                // Finds the first item with Id not greater than the new one: in a
                                // list with Ids 9, 7, 3, the Id 5 goes to index 2, giving 9, 7, 5,
                                // 3.
                                var index = 0;
                                while (index < AnnouncementList.Count && AnnouncementList[index].Id > item.Id) index++;
                                AnnouncementList.Insert(index, item);
                                addedCount++;
                            }
                        }
                        // Trimming after the batch can drop old items inserted near the end.
                        TrimAnnouncementList();
                    }
                });
                Log.CalismaLogu($"[{correlationId}] ObservableCollection'a {addedCount} yeni kayıt eklendi (toplam: {AnnouncementList.Count})", "SignalRService");

                // Sadece son 10 dakika içinde oluşturulmuş VE henüz işlenmemiş (AnnouncementDate == null)
                // anonsları anonsa bildir. Eskiler UI'da kalmaya devam eder ama tekrar seslenmez.
                var recentPending = sortedList
                    .Where(a => a.AnnouncementDate == null
                        && a.ProcessDate.HasValue
                        && ElapsedSinceServerProcessDate(a.ProcessDate.Value) <= TimeSpan.FromMinutes(10))
                    .OrderBy(a => a.Id)
                    .ToList();

                // recentPending listesinde olanları Pending'e çek ve Forverded olarak bildir
                if (recentPending.Count > 0)
                {
                    // The state changes run on the UI thread because these objects may now be
                    // bound through AnnouncementList.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        foreach (var item in recentPending)
                        {
                            // Assigned so the forwarded loop below covers every recent item, since
                            // this assignment leaves none null.
                            item.ForverdedDate ??= DateTime.Now;
                            item.Durum = AnonsDurumu.Pending;
                        }
                    });

                    // Each report is awaited one by one; one failure is logged and does not stop
                    // the rest.
                    foreach (var item in recentPending.Where(a => a.ForverdedDate != null))
                    {
                        try
                        {
                            if (AppVariable.Client is not null)
                                await _clientService.AnnouncementIsForverded(item.Id, AppVariable.Client.Id, AppVariable.Client.Token, item.GuidId);
                        }
                        catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "AnnouncementListToCurrentDate.Forverded"); }
                    }

                    Log.CalismaLogu($"[{correlationId}] {recentPending.Count} kayıt Pending olarak işaretlendi (anons edilecek)", "SignalRService");
                    // The queue run is started without awaiting, so the method reports success
                    // while the display may still be running.
                    _ = Task.Run(async () =>
                    {
                        try { await ProcessNextPendingAnnouncement(); }
                        catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "AnnouncementListToCurrentDate.ProcessQueue"); }
                    });
                }

                ConsoleMessageReceived?.Invoke($"{addedCount} yeni kayıt yüklendi (toplam: {AnnouncementList.Count})");
                AnnouncementListRefreshed?.Invoke(AnnouncementList);
                return; // success
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz($"[{correlationId}] Deneme {attempt}/3: {ex.Message}", "AnnouncementListToCurrentDate");
                // Attempt 1 waits 2000 ms, attempt 2 waits 4000 ms; after attempt 3 the method
                // ends without raising refresh events.
                if (attempt < 3)
                    await Task.Delay(attempt * 2000, _cts.Token);
            }
        }
    }

    /// <summary>
    /// Kiosk version of the history fetch: items are tagged "Kiosk", ordered by ProcessDate instead
    /// of Id, and their age is measured against local time.
    /// </summary>
    private async Task AnnouncementListToCurrentDateOnKiosk()
    {
        var correlationId = Guid.NewGuid().ToString("N").Substring(0, 8);
        Log.CalismaLogu($"[{correlationId}] AnnouncementListToCurrentDateOnKiosk başlıyor", "SignalRService");
        if (_connectionKiosk?.State != HubConnectionState.Connected)
        {
            Log.CalismaLogu($"[{correlationId}] Atlandı: kiosk durumu={_connectionKiosk?.State}", "SignalRService");
            return;
        }
        if (AppVariable.Client is null)
        {
            Log.CalismaLogu($"[{correlationId}] Atlandı: AppVariable.Client null", "SignalRService");
            return;
        }

        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Log.CalismaLogu($"[{correlationId}] Kiosk InvokeAsync başlıyor (deneme {attempt}/3, ClientId={AppVariable.Client.Id})", "SignalRService");
                // Uses the same hub method name as the server, over the kiosk connection.
                var json = await _connectionKiosk.InvokeAsync<string>("AnnouncementListToCurrentDate", AppVariable.Client.Id, _cts.Token);
                if (string.IsNullOrEmpty(json))
                {
                    Log.CalismaLogu($"[{correlationId}] Kiosk JSON boş, çıkılıyor", "SignalRService");
                    return;
                }
                var jsonList = JsonSerializer.Deserialize<List<ReceivedAnnouncement>>(json, _jsonOptions);
                if (jsonList is null)
                {
                    Log.CalismaLogu($"[{correlationId}] Kiosk deserialize null", "SignalRService");
                    return;
                }

                // Kiosk'tan gelenlere source tag'i vur
                foreach (var a in jsonList)
                    a.Source = "Kiosk";

                Log.CalismaLogu($"[{correlationId}] Kiosk deserialize başarılı: {jsonList.Count} kayıt", "SignalRService");

                int addedCount = 0;
                // En yeni ProcessDate önce
                var sortedList = jsonList.OrderByDescending(x => x.ProcessDate).ToList();
                // Koleksiyon UI thread'de ve lock altında güncellenir. Eksik kayıt ProcessDate
                // sırasındaki yerine eklenir (kopukken kaçırılanlar başa).
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_announcementListLock)
                    {
                        foreach (var item in sortedList)
                        {
                            if (!AnnouncementList.Any(a => a.GuidId == item.GuidId))
                            {
                                // Lifted comparison on nullable dates yields false when either
                                // side is null, so the scan stops at the first listed item without
                                // a ProcessDate; for example, dates 10:05, 10:01 and a new 10:03
                                // give index 1.
                                var index = 0;
                                while (index < AnnouncementList.Count && AnnouncementList[index].ProcessDate > item.ProcessDate) index++;
                                // Items without ProcessDate sort last in the descending order
                                // above and are inserted where the scan stopped.
                                AnnouncementList.Insert(index, item);
                                addedCount++;
                            }
                        }
                        TrimAnnouncementList();
                    }
                });
                Log.CalismaLogu($"[{correlationId}] Kiosk listesinden {addedCount} yeni kayıt eklendi (toplam: {AnnouncementList.Count})", "SignalRService");

                // Kiosk'a forwarded signal gönder — sunucu forward edilmedi sayılmasın diye
                foreach (var item in sortedList)
                {
                    // Only items with no ForverdedDate, or the MinValue default, are reported as
                    // forwarded.
                    if (item.ForverdedDate is not null && item.ForverdedDate != DateTime.MinValue)
                        continue;

                    try
                    {
                        if (_connectionKiosk?.State == HubConnectionState.Connected && AppVariable.Client is not null)
                        {
                            await _connectionKiosk.InvokeAsync("ReportAnnouncementForverded", item.GuidId, AppVariable.Client.Id, _cts.Token);
                            // ForverdedDate is set only after the kiosk accepted the report, so a
                            // failed item keeps no date.
                            item.ForverdedDate = DateTime.Now;
                        }
                    }
                    catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "AnnouncementListToCurrentDateOnKiosk.Forverded"); }
                }

                // Yeni seslendirmelik: AnnouncementDate == null ve ProcessDate 10dk içinde.
                // `OrderBy(Id)` — insertion sırasıyla okunsun
                var recentPending = sortedList
                    .Where(a => a.AnnouncementDate == null
                        && a.ProcessDate.HasValue
                        && (DateTime.Now - a.ProcessDate.Value) <= TimeSpan.FromMinutes(10))
                    .OrderBy(a => a.Id)
                    .ToList();

                // Unlike the server path, the kiosk history does not fill ForverdedDate for recent
                // items; only the loop above sets it.
                if (recentPending.Count > 0)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        foreach (var item in recentPending)
                        {
                            // The queue scans AnnouncementList, so marking these objects Pending
                            // puts the ones inserted above into the display queue.
                            item.Durum = AnonsDurumu.Pending;
                        }
                    });
                    Log.CalismaLogu($"[{correlationId}] {recentPending.Count} kiosk kaydı Pending işaretlendi (anons edilecek)", "SignalRService");
                    _ = Task.Run(async () =>
                    {
                        try { await ProcessNextPendingAnnouncement(); }
                        catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "AnnouncementListToCurrentDateOnKiosk.ProcessQueue"); }
                    });
                }

                ConsoleMessageReceived?.Invoke($"Kiosk geçmişi yüklendi: {addedCount} yeni (toplam: {AnnouncementList.Count})");
                AnnouncementListRefreshed?.Invoke(AnnouncementList);
                return;
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz($"[{correlationId}] Kiosk deneme {attempt}/3: {ex.Message}", "AnnouncementListToCurrentDateOnKiosk");
                if (attempt < 3)
                    await Task.Delay(attempt * 2000, _cts.Token);
            }
        }
    }

    /// <summary>
    /// Tears the service down in a fixed order; a second call returns at once because of the flag.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed) return;
        // Set first so Closed handlers, the timer and the connect methods stop starting new work
        // while the rest is torn down.
        _isDisposed = true;
        // NetworkChange is a static event, so without unsubscribing it would keep this instance
        // reachable and keep calling into it.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        // Cancellation wakes every pending delay and start before the connections are disposed.
        try { _cts.Cancel(); } catch { }
        _reconnectTimer?.Dispose();
        if (_connectionServer is not null)
            try { await _connectionServer.DisposeAsync(); } catch { }
        if (_connectionKiosk is not null)
            try { await _connectionKiosk.DisposeAsync(); } catch { }
        // Disposed last because the connection disposal above can still run code that reads
        // _cts.Token.
        _cts.Dispose();
    }
}
