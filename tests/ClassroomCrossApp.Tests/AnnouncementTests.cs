/*
 * Drives announcements end to end against a Portal started fresh for each test. Each test queues
 * entries with portal.AnnounceAsync, polls with Portal.WaitUntil until the client or Window1
 * reacts, and then checks what was voiced, listed and reported back. Client wraps a SignalRService
 * and records each voiced name and each emptied queue, so tests wait on counts instead of fixed
 * delays. Tests wait for the handed-back entry's AnnouncementDate to become non-null before
 * reading its Reports. Because `await using` disposes in reverse order, each client is closed
 * before its portal.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Models;
using ClassroomCrossApp.Services;
using ClassroomCrossApp.Views;

namespace ClassroomCrossApp.Tests;

public class AnnouncementTests
{
    /// <summary>
    /// Signs in as the stand-in's first user and connects as Window1 does; Shown lists what was
    /// voiced, in order.
    /// </summary>
    private sealed class Client : IAsyncDisposable
    {
        /// <summary>
        /// Each Client builds its own ClientService, so its connection and AnnouncementList are not
        /// shared with other clients.
        /// </summary>
        public SignalRService Service { get; } = new(new ClientService());
        /// <summary>
        /// Writes take a lock on the list because AnnouncementReceived can be raised off the test's
        /// thread.
        /// </summary>
        public List<string> Shown { get; } = new();
        /// <summary>
        /// Counts AnnouncementQueueEmpty raises. Interlocked keeps a concurrent raise from being
        /// lost, and tests wait for the count to reach 1 to know that the first batch has been
        /// played.
        /// </summary>
        public int QueueEmptied;

        public static async Task<Client> ConnectAsync(Portal portal)
        {
            portal.SignIn();
            var client = new Client();
            client.Service.AnnouncementReceived += a => { lock (client.Shown) client.Shown.Add(a.StudentFullName); };
            client.Service.AnnouncementQueueEmpty += () => Interlocked.Increment(ref client.QueueEmptied);
            // The handlers are attached before InitSignalR and ConnectSignalrServer, so entries
            // delivered while connecting, such as history, are recorded.
            client.Service.InitSignalR();
            await client.Service.ConnectSignalrServer();
            return client;
        }

        public ValueTask DisposeAsync() => Service.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Window1_shows_voices_and_reports_an_announcement_then_hides()
    {
        await using var portal = await Portal.StartAsync();
        portal.SignIn();
        // These settings are written after SignIn and before Window1 is constructed, so the window
        // starts with them.
        GlobalSettings.AppSetting.IsTopmostApp = true;
        GlobalSettings.AppSetting.AnonsPaneliOtomatikGizle = true;
        GlobalSettings.AppSetting.OtomatikKapanmaSuresiDk = 0;
        GlobalSettings.AppSetting.BilgiEkrandaBeklemeSuresi = 2;
        var window = new Window1();
        window.Show();
        var status = window.FindControl<TextBlock>("lblServerStatus")!;
        // The window is hidden only after lblServerStatus shows the connection. The announcement
        // then reaches a hidden window over a live link, and the asserts check that it comes back
        // visible, topmost and full screen.
        await Portal.WaitUntil(() => status.Text == "Sunucu: Bağlandı", what: "sunucu bağlantısı");
        window.Hide();
        // X11 drops the full-screen state of a hidden window; the announcement sets it again.
        window.WindowState = WindowState.Normal;

        // sent carries the GuidId that the list entry is matched on, and later the Reports for
        // that entry.
        var sent = await portal.AnnounceAsync(new { studentFullName = "Ayşe Yılmaz" });
        var name = window.FindControl<TextBlock>("lblStudentName")!;
        await Portal.WaitUntil(() => name.Text == "Ayşe Yılmaz", what: "anons gösterimi");
        Assert.True(window.IsVisible);
        Assert.True(window.Topmost);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Assert.NotEqual("", window.FindControl<TextBlock>("lblCountdown")!.Text);
        Assert.Contains(window.FindControl<ListBox>("lstAnnouncements")!.Items, i => ((ReceivedAnnouncement)i!).GuidId == sent.GuidId);

        // After hiding, the window must drop Topmost and clear the name. The reports must arrive
        // in exactly this order: forverded first, then success.
        await Portal.WaitUntil(() => !window.IsVisible, what: "otomatik gizleme");
        Assert.False(window.Topmost);
        Assert.Equal("", name.Text);
        Assert.Equal(["portal:forverded", "portal:success"], sent.Reports);
        // Directory.Exists is checked first because Directory.GetFiles throws on a missing folder.
        // Exactly one .wav file is expected.
        await Portal.WaitUntil(() => Directory.Exists(FileCache.CacheFolder) && Directory.GetFiles(FileCache.CacheFolder, "*.wav").Length == 1, what: "ses indirme");
    }

    [AvaloniaFact]
    public async Task Announcements_under_each_event_name_are_voiced_once_in_arrival_order()
    {
        await using var portal = await Portal.StartAsync();
        await using var client = await Client.ConnectAsync(portal);

        // The test waits for the first entry before sending the others, so those two queue up
        // behind it. The order Bir, İki, Üç shows that all three event names feed one queue, and
        // that each entry is voiced once.
        var first = await portal.AnnounceAsync(new { studentFullName = "Bir", @event = "receiveAnnouncement" });
        await Portal.WaitUntil(() => client.Shown.Count == 1);
        var second = await portal.AnnounceAsync(new { studentFullName = "İki", @event = "receiveAnnouncementOrj" });
        var third = await portal.AnnounceAsync(new { studentFullName = "Üç", @event = "SendAnonsBilgisiGonder" });
        // The wait also covers third.AnnouncementDate, so the last entry's reports are complete
        // before the loop checks them.
        await Portal.WaitUntil(() => client.Shown.Count == 3 && third.AnnouncementDate != null);

        Assert.Equal(["Bir", "İki", "Üç"], client.Shown);
        foreach (var a in new[] { first, second, third })
            Assert.Equal(["portal:forverded", "portal:success"], a.Reports);
    }

    [AvaloniaFact]
    public async Task A_new_announcement_cuts_the_wait_short_when_that_setting_is_on()
    {
        await using var portal = await Portal.StartAsync();
        // This is set before connecting. The second name must be voiced within 5 seconds, far
        // below the 30 set here, which only happens if YeniAnonsGelirseBeklemeSuresiniDikkateAlma
        // cuts the wait short.
        GlobalSettings.AppSetting.BilgiEkrandaBeklemeSuresi = 30;
        GlobalSettings.AppSetting.YeniAnonsGelirseBeklemeSuresiniDikkateAlma = true;
        await using var client = await Client.ConnectAsync(portal);

        await portal.AnnounceAsync(new { studentFullName = "Bir" });
        await Portal.WaitUntil(() => client.Shown.Count == 1);
        await portal.AnnounceAsync(new { studentFullName = "İki" });

        await Portal.WaitUntil(() => client.Shown.Count == 2, seconds: 5, what: "bekleme kısaltılması");
    }

    [AvaloniaFact]
    public async Task Only_history_and_live_entries_under_ten_minutes_are_voiced()
    {
        await using var portal = await Portal.StartAsync();
        // push = false only stores the entry, so it arrives as history on connect. Ages of 2 and
        // 30 minutes fall on either side of the ten-minute limit.
        var recent = await portal.AnnounceAsync(new { studentFullName = "Yeni Geçmiş", ageMinutes = 2, push = false });
        var old = await portal.AnnounceAsync(new { studentFullName = "Eski Geçmiş", ageMinutes = 30, push = false });
        await using var client = await Client.ConnectAsync(portal);
        await Portal.WaitUntil(() => client.QueueEmptied == 1 && recent.AnnouncementDate != null, what: "geçmiş anonsu");

        // This live entry is 30 minutes old. It must be listed, bringing the count to 3, and
        // reported only as forverded, without being voiced.
        var oldLive = await portal.AnnounceAsync(new { studentFullName = "Eski Canlı", ageMinutes = 30 });
        await Portal.WaitUntil(() => client.Service.AnnouncementList.Count == 3);
        // A short pause lets a late playback show up before the test asserts that none happened.
        await Task.Delay(500);

        Assert.Equal(["Yeni Geçmiş"], client.Shown);
        Assert.Null(old.AnnouncementDate);
        Assert.Equal(["portal:forverded"], oldLive.Reports);
        // Every entry ends as Displayed, including the ones that were skipped.
        Assert.All(client.Service.AnnouncementList, a => Assert.Equal(AnonsDurumu.Displayed, a.Durum));
    }

    [AvaloniaFact]
    public async Task A_repeated_GuidId_is_listed_and_voiced_once()
    {
        await using var portal = await Portal.StartAsync();
        await using var client = await Client.ConnectAsync(portal);
        var guid = Guid.NewGuid();

        await portal.AnnounceAsync(new { studentFullName = "Tekrar", guidId = guid });
        await Portal.WaitUntil(() => client.QueueEmptied == 1);
        await portal.AnnounceAsync(new { studentFullName = "Tekrar", guidId = guid });
        // A duplicate raises nothing the test could wait on, so a fixed delay is used instead.
        await Task.Delay(1500);

        Assert.Single(client.Service.AnnouncementList);
        Assert.Equal(["Tekrar"], client.Shown);
    }

    [AvaloniaFact]
    public async Task The_list_keeps_the_newest_200_entries()
    {
        await using var portal = await Portal.StartAsync();
        // 205 entries, each 30 minutes old, so none of them is voiced. With the newest first and a
        // cap of 200, the list should run from Id 205 down to 205 − 200 + 1 = 6.
        for (int i = 1; i <= 205; i++)
            await portal.AnnounceAsync(new { studentFullName = $"Öğrenci {i}", ageMinutes = 30, push = false });
        await using var client = await Client.ConnectAsync(portal);

        Assert.Equal(200, client.Service.AnnouncementList.Count);
        Assert.Equal(205, client.Service.AnnouncementList.First().Id);
        Assert.Equal(6, client.Service.AnnouncementList.Last().Id);

        // One missed during an outage comes with the list on reconnecting: it goes first and is voiced.
        var missed = await portal.AnnounceAsync(new { studentFullName = "Kaçırılan", push = false });
        (await portal.Http.PostAsync("/stub/drop", null)).EnsureSuccessStatusCode();
        // The POST to /stub/drop breaks the link. On reconnect the list holds 206 first, and 6
        // falls off, so the last entry becomes 7.
        await Portal.WaitUntil(() => missed.AnnouncementDate != null, what: "kaçırılan anons");
        Assert.Equal(["Kaçırılan"], client.Shown);
        Assert.Equal((206, 7), (client.Service.AnnouncementList.First().Id, client.Service.AnnouncementList.Last().Id));
    }

    [AvaloniaFact]
    public async Task RestartApp_from_the_server_raises_RestartRequested()
    {
        await using var portal = await Portal.StartAsync();
        await using var client = await Client.ConnectAsync(portal);
        bool requested = false;
        // The flag is set from the event's thread, and WaitUntil polls it.
        client.Service.RestartRequested += () => requested = true;

        (await portal.Http.PostAsync("/stub/restart", null)).EnsureSuccessStatusCode();
        await Portal.WaitUntil(() => requested, what: "restartApp");
    }
}
