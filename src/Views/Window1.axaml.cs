/*
 * Main announcement window. The constructor wires SignalRService events to UI updates, and
 * OnOpened starts time sync and both socket connections once. Each announcement shows the
 * student's name full-screen, optionally on top, and plays its sound. When the queue empties, the
 * text is cleared and, if enabled, the window hides after a delay. Closing by hand only hides the
 * window, while Closed stops timers, audio and connections.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Models;
using ClassroomCrossApp.Services;

namespace ClassroomCrossApp.Views;

/// <summary>
/// Ana anons ekranı. SignalRService olayları UI thread dışından gelir; hepsi Dispatcher ile
/// UI thread'e aktarılır.
/// </summary>
public partial class Window1 : Window
{
    private readonly SignalRService _signalRService;
    private TimeSyncService? _timeSyncService;
    private CancellationTokenSource? _hideCts;
    private bool _started;

    public Window1()
    {
        InitializeComponent();
        _signalRService = new SignalRService(new ClientService());
        lstAnnouncements.ItemsSource = _signalRService.AnnouncementList;

        // Post queues the update on the UI thread without blocking the thread that raised the
        // event.
        _signalRService.ServerConnectionStatusChanged += (text, type) => Dispatcher.UIThread.Post(() => SetStatus(lblServerStatus, "Sunucu: " + text, type));
        _signalRService.KioskConnectionStatusChanged += (text, type) => Dispatcher.UIThread.Post(() => SetStatus(lblKioskStatus, text, type));
        _signalRService.ConsoleMessageReceived += message => Dispatcher.UIThread.Post(() => lblConsole.Text = message);
        _signalRService.AnnouncementReceived += announcement => Dispatcher.UIThread.Post(() => ShowAnnouncement(announcement));
        _signalRService.AnnouncementListRefreshed += list => Dispatcher.UIThread.Post(() => Title = $"SolveRen Anons ({list.Count})");
        _signalRService.CountdownTick += seconds => Dispatcher.UIThread.Post(() => lblCountdown.Text = seconds > 0 ? seconds.ToString() : "");
        _signalRService.RestartRequested += () => Dispatcher.UIThread.Post(UpdateService.RestartApplication);
        _signalRService.AnnouncementQueueEmpty += () => Dispatcher.UIThread.Post(OnQueueEmpty);

        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    /// <summary>
    /// Runs once, on the first Opened; a hidden start opens the window too.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // _started stops a later Opened, after Hide and Show, from starting a second set of
        // connections and a second TimeSyncService.
        if (_started) return;
        _started = true;
        ApplyNoSleepMode();
        _timeSyncService = new TimeSyncService(this);
        _timeSyncService.Start();
        try
        {
            // The Init calls must come before the connects. An exception at any step skips every
            // later step and is only logged, so a failed server connection also leaves the kiosk
            // connection unstarted.
            _signalRService.InitSignalR();
            _signalRService.InitSignalRonKiosk();
            _signalRService.MonitorConnectionStatus();
            await _signalRService.ConnectSignalrServer();
            await _signalRService.ConnectSignalrServerOnKiosk();
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz(ex.ToString(), "Window1.OnOpened");
        }
    }

    private static void SetStatus(TextBlock label, string text, ConnectionStatusType type)
    {
        label.IsVisible = true;
        label.Text = text;
        label.Foreground = type switch
        {
            ConnectionStatusType.Connected => Brushes.SeaGreen,
            ConnectionStatusType.Disconnected => Brushes.Firebrick,
            _ => Brushes.DarkOrange
        };
    }

    private void ShowAnnouncement(ReceivedAnnouncement announcement)
    {
        _hideCts?.Cancel();
        lblStudentName.Text = announcement.StudentFullName;
        // The label starts at the configured display time until CountdownTick events overwrite it.
        lblCountdown.Text = GlobalSettings.AppSetting.BilgiEkrandaBeklemeSuresi.ToString();
        if (!IsVisible)
        {
            // On X11 the full-screen state is lost while the window is hidden, so it is set again
            // after Show, as App.ShowMainWindow does.
            Show();
            SystemDecorations = SystemDecorations.None;
            WindowState = WindowState.FullScreen;
        }
        if (GlobalSettings.AppSetting.IsTopmostApp)
        {
            // A minimized window is restored to full screen before Topmost and Activate so that it
            // actually comes to the front.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.FullScreen;
            Topmost = true;
            Activate();
        }
        if (!string.IsNullOrWhiteSpace(announcement.SoundUrl))
            _ = AudioServiceFactory.Instance.PlayFromUrlAsync(announcement.SoundUrl, GlobalSettings.AppSetting.OgrenciAdAnonsTekrarSayisi);
        Log.EventLogu($"Anons gösterildi: {announcement.StudentFullName} ({announcement.Source})", "Window1");
    }

    /// <summary>
    /// Auto-hide waits OtomatikKapanmaSuresiDk minutes (0 = at once); a new announcement cancels it.
    /// </summary>
    private async void OnQueueEmpty()
    {
        lblStudentName.Text = "";
        lblCountdown.Text = "";
        Topmost = false;
        if (!GlobalSettings.AppSetting.AnonsPaneliOtomatikGizle) return;

        _hideCts?.Cancel();
        // The local copy keeps this delay tied to its own token even after a later call replaces
        // _hideCts.
        var cts = _hideCts = new CancellationTokenSource();
        try
        {
            // Example: OtomatikKapanmaSuresiDk = 3 hides the window three minutes after the queue
            // empties, unless ShowAnnouncement cancels the delay first.
            await Task.Delay(TimeSpan.FromMinutes(GlobalSettings.AppSetting.OtomatikKapanmaSuresiDk), cts.Token);
            Hide();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Closing by hand hides to the tray; only an application shutdown closes the window.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _hideCts?.Cancel();
        _timeSyncService?.Stop();
        AudioServiceFactory.Instance.StopCurrent();
        // DisposeAsync does not need the UI thread, so waiting on a pool thread cannot deadlock.
        Task.Run(() => _signalRService.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
        Log.CalismaLogu("Window1 kapandı, servisler durduruldu", "Window1.OnClosed");
    }

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// Uyku modunu engelle: Windows'ta SetThreadExecutionState, Linux'ta xset.
    /// </summary>
    public void ApplyNoSleepMode()
    {
        bool on = GlobalSettings.AppSetting.NoSleepMode;
        try
        {
            // The flags belong to the calling thread, here the UI thread. The continuous flag
            // together with the system and display flags keeps the machine and the screen awake
            // until it is reset, and ES_CONTINUOUS alone clears that requirement. On Linux, xset
            // turns the X screen saver and DPMS off or back on, and the started process is not
            // waited for.
            if (OperatingSystem.IsWindows())
                SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);
            else if (OperatingSystem.IsLinux())
                Process.Start("xset", on ? "s off -dpms" : "s on +dpms")?.Dispose();
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz("Uyku modu ayarlanamadı: " + ex.Message, "Window1.ApplyNoSleepMode");
        }
    }
}
