/*
 * Covers the kiosk path of SignalRService: connecting to a configured kiosk address, falling back
 * to UDP discovery when that address is dead, and ignoring discovery replies of the wrong type.
 * KioskClient writes the kiosk settings into GlobalSettings.AppSetting and only then calls
 * InitSignalRonKiosk, and it records every status text. Tests await ConnectSignalrServerOnKiosk
 * and then assert on that status sequence and on the stored address. A Portal started with
 * "--kiosk" and Portal.KioskAddress answers on that address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Services;

namespace ClassroomCrossApp.Tests;

/// <summary>
/// The stand-in kiosk serves on KIOSK_ADDR, one end of isolated.sh's veth pair; discovery is
/// broadcast there only.
/// </summary>
public class KioskTests
{
    private sealed class KioskClient : IAsyncDisposable
    {
        public SignalRService Service { get; } = new(new ClientService());
        public List<string> Statuses { get; } = new();

        public KioskClient(string? address)
        {
            // Both settings must be in place before InitSignalRonKiosk runs.
            GlobalSettings.AppSetting.AnonsIcinKioskBaglan = true;
            GlobalSettings.AppSetting.SocketUrlOnKiosk = address;
            // Statuses is locked on write because the status event can be raised off the test's
            // thread.
            Service.KioskConnectionStatusChanged += (text, _) => { lock (Statuses) Statuses.Add(text); };
            Service.InitSignalRonKiosk();
        }

        public ValueTask DisposeAsync() => Service.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Kiosk_history_and_live_announcements_are_voiced_and_reported_to_the_kiosk()
    {
        await using var portal = await Portal.StartAsync("--kiosk", Portal.KioskAddress);
        portal.SignIn();
        var history = await portal.AnnounceAsync(new { studentFullName = "Kiosk Geçmiş", ageMinutes = 1, push = false, target = "kiosk" });
        // Port 5500 is the same port that the discovery reply in the last test announces.
        var address = $"http://{Portal.KioskAddress}:5500/";
        await using var client = new KioskClient(address);
        bool restart = false;
        client.Service.RestartRequested += () => restart = true;

        await client.Service.ConnectSignalrServerOnKiosk();
        Assert.Equal("Kiosk Bağlandı", client.Statuses.Last());
        await Portal.WaitUntil(() => history.AnnouncementDate != null, what: "kiosk geçmişi");
        var live = await portal.AnnounceAsync(new { studentFullName = "Kiosk Canlı", target = "kiosk" });
        await Portal.WaitUntil(() => live.AnnouncementDate != null, what: "kiosk anonsu");

        // The kiosk: prefix shows that both reports went back over the kiosk link and not the
        // portal link.
        Assert.Equal(["kiosk:forverded", "kiosk:success"], history.Reports);
        Assert.Equal(["kiosk:forverded", "kiosk:success"], live.Reports);
        // An address that works is kept exactly as it was given.
        Assert.Equal(address, GlobalSettings.AppSetting.SocketUrlOnKiosk);
        Assert.Equal(2, client.Service.AnnouncementList.Count);

        (await portal.Http.PostAsync("/stub/restart?target=kiosk", null)).EnsureSuccessStatusCode();
        await Portal.WaitUntil(() => restart, what: "kiosk restartApp");
    }

    [AvaloniaFact]
    public async Task A_dead_address_falls_back_to_discovery_which_saves_the_kiosk_host()
    {
        await using var portal = await Portal.StartAsync("--kiosk", Portal.KioskAddress);
        portal.SignIn();
        await using var client = new KioskClient("127.0.0.1");

        await client.Service.ConnectSignalrServerOnKiosk();

        Assert.Equal(["Kiosk Bağlanıyor...", "Kiosk aranıyor...", "Kiosk Bağlandı"], client.Statuses);
        // Reloading from disk shows that discovery saved the bare host, not the full URL.
        GlobalSettings.LoadSettings();
        Assert.Equal(Portal.KioskAddress, GlobalSettings.AppSetting.SocketUrlOnKiosk);

        // Periodic discovery hands on each kiosk it finds.
        using var stop = new CancellationTokenSource();
        var found = new TaskCompletionSource<KioskInfo>();
        // The callback can fire once per round, so TrySetResult ignores every result after the
        // first.
        KioskDiscoveryService.StartPeriodic(TimeSpan.FromSeconds(1), stop.Token, kiosk => found.TrySetResult(kiosk));
        Assert.Equal(Portal.KioskAddress, (await found.Task.WaitAsync(TimeSpan.FromSeconds(10))).Host);
        stop.Cancel();
    }

    [AvaloniaFact]
    public async Task A_discovery_reply_that_is_not_a_terminal_is_ignored()
    {
        // No portal is started, so only the responder below answers discovery.
        Portal.Fresh();
        // Binds UDP port 5501, which is where the discovery request is expected to arrive.
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Any, 5501));
        var reply = Encoding.UTF8.GetBytes($"{{\"type\":\"SOLVEREN_PRINTER\",\"host\":\"{Portal.KioskAddress}\",\"port\":5500}}");
        // Answers a single request, then returns that request's text so the test can check it.
        var answered = Task.Run(async () =>
        {
            var request = await responder.ReceiveAsync();
            await responder.SendAsync(reply, request.RemoteEndPoint);
            return Encoding.UTF8.GetString(request.Buffer);
        });
        // A null address makes the service go straight to discovery.
        await using var client = new KioskClient(null);

        await client.Service.ConnectSignalrServerOnKiosk();

        Assert.Equal("SOLVEREN_DISCOVER", await answered);
        Assert.Equal("Kiosk Bağlantı Hatası", client.Statuses.Last());
        // A reply whose type is not a terminal must leave the stored address unset.
        Assert.Null(GlobalSettings.AppSetting.SocketUrlOnKiosk);
    }
}
