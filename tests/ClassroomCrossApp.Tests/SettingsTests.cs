/*
 * Checks that SettingsWindow saves its settings, that logout clears the stored login, that tray
 * actions on Window1 work, and that TimeSyncService time checks behave. Private members of App,
 * Application and TimeSyncService are reached through reflection. Each test first calls
 * Portal.Fresh or Portal.StartAsync. The tray and time tests restore shared state, the application
 * lifetime and TZ, in finally blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using System.Reflection;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Services;
using ClassroomCrossApp.Views;

namespace ClassroomCrossApp.Tests;

public class SettingsTests
{
    private static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static void Click(Window window, string name) =>
        Find<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Each_control_saves_its_setting_and_the_next_start_shows_it()
    {
        Portal.Fresh();
        var window = new SettingsWindow();
        window.Show();
        // chAnonsGelinceProgramOneGelsin is checked below through IsTopmostApp.
        Find<CheckBox>(window, "chAnonsGelinceProgramOneGelsin").IsChecked = true;
        Find<CheckBox>(window, "chUykuModuEngelle").IsChecked = true;
        Find<CheckBox>(window, "chYeniAnonsGelirseBeklemeSuresiniDikkateAlma").IsChecked = true;
        Find<CheckBox>(window, "chSignalROnKiosk").IsChecked = true;
        Find<TextBox>(window, "txtLocalServerKiosk").Text = " 10.77.0.2 ";
        Find<NumericUpDown>(window, "nmOgrenciAdAnonsTekrari").Value = 3;
        Find<NumericUpDown>(window, "nmBilgiEkranSuresi").Value = 20;
        Find<CheckBox>(window, "chOtomatikGizle").IsChecked = true;
        // SelectedIndex 4 is expected to save OtomatikKapanmaSuresiDk as 5.
        Find<ComboBox>(window, "cmbOtomatikKapanmaSuresi").SelectedIndex = 4;
        // TextChanged comes through the dispatcher.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        window.Close();

        // AppSetting is replaced before LoadSettings, so the asserts see values read from disk and
        // not values left in memory.
        GlobalSettings.AppSetting = new AppSetting();
        GlobalSettings.LoadSettings();
        var s = GlobalSettings.AppSetting;
        Assert.True(s.IsTopmostApp && s.NoSleepMode && s.YeniAnonsGelirseBeklemeSuresiniDikkateAlma && s.AnonsIcinKioskBaglan && s.AnonsPaneliOtomatikGizle);
        Assert.Equal(("10.77.0.2", 3, 20, 5), (s.SocketUrlOnKiosk, s.OgrenciAdAnonsTekrarSayisi, s.BilgiEkrandaBeklemeSuresi, s.OtomatikKapanmaSuresiDk));

        var next = new SettingsWindow();
        next.Show();
        Assert.True(Find<CheckBox>(next, "chSignalROnKiosk").IsChecked);
        // The box must be enabled because chSignalROnKiosk was saved as checked. In the same way,
        // pnlOtomatikGizleSuresi must follow chOtomatikGizle.
        Assert.True(Find<TextBox>(next, "txtLocalServerKiosk").IsEnabled);
        Assert.Equal(20, Find<NumericUpDown>(next, "nmBilgiEkranSuresi").Value);
        Assert.Equal(4, Find<ComboBox>(next, "cmbOtomatikKapanmaSuresi").SelectedIndex);
        Assert.True(Find<StackPanel>(next, "pnlOtomatikGizleSuresi").IsVisible);
    }

    [AvaloniaFact]
    public void Logout_clears_the_stored_login()
    {
        Portal.Fresh();
        IniFile.Write("LocalSettings", "LoginInfoPass", Base64Helper.Encode("{\"UserName\":\"sinif1\"}"));
        var window = new SettingsWindow();
        window.Show();

        Click(window, "btnHesaptanCikis");

        Assert.True(window.LogoutRequested);
        // Logout writes an empty string in place of the stored record.
        Assert.Equal("", IniFile.Read("LocalSettings", "LoginInfoPass"));
    }

    [AvaloniaFact]
    public async Task Tray_brings_back_a_hidden_board_for_settings_and_toggles_its_window_mode()
    {
        await using var portal = await Portal.StartAsync();
        portal.SignIn();
        var app = (App)Application.Current!;
        var board = new Window1();
        // The headless session has no desktop lifetime, and its public setter is closed after setup.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(app, new ClassicDesktopStyleApplicationLifetime { MainWindow = board });
        // Calls the private TrayMenu_<item>_Click handler with a null sender.
        void Tray(string item) => typeof(App).GetMethod($"TrayMenu_{item}_Click", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, [null, EventArgs.Empty]);
        // X11 drops the full-screen state of a hidden window; its decorations stay.
        void Hide() { board.Hide(); board.WindowState = WindowState.Normal; }
        // The finally block resets the lifetime to null, so later tests do not see this board as
        // MainWindow.
        try
        {
            // A hidden start from the scheduler; the tray then brings the board back.
            typeof(App).GetMethod("ApplyHiddenStart", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [board]);
            await Portal.WaitUntil(() => !board.IsVisible, what: "gizli başlangıç");
            // From the hidden start, the first PencereModu shows the board with Full decorations
            // in the Normal state. The second PencereModu switches it to None and FullScreen.
            Tray("PencereModu");
            Assert.Equal((true, SystemDecorations.Full, WindowState.Normal), (board.IsVisible, board.SystemDecorations, board.WindowState));
            Hide();
            Tray("PencereModu");
            Assert.Equal((SystemDecorations.None, WindowState.FullScreen), (board.SystemDecorations, board.WindowState));

            Hide();
            // Ayarlar shows the board as it last was, full screen, and opens a SettingsWindow
            // owned by the board. That window is closed at the end of the test.
            Tray("Ayarlar");
            Assert.Equal((true, SystemDecorations.None, WindowState.FullScreen), (board.IsVisible, board.SystemDecorations, board.WindowState));
            await Portal.WaitUntil(() => board.OwnedWindows.OfType<SettingsWindow>().Any(), what: "ayarlar");
            board.OwnedWindows.OfType<SettingsWindow>().Single().Close();
        }
        finally
        {
            lifetime.SetValue(app, null);
        }
    }

    [AvaloniaFact]
    public async Task Time_check_reports_skew_wrong_zone_in_sync_and_no_source()
    {
        // The caller's TZ is saved here and restored in finally.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // The board starts hidden, so the first toasts open without an owner.
        var owner = new Window();
        // Reads a private toast field from TimeSyncService.Instance.
        TimeSyncToastWindow? Toast(string field) => (TimeSyncToastWindow?)typeof(TimeSyncService)
            .GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(TimeSyncService.Instance);
        try
        {
            Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul");
            // The portal's clock is 600 seconds off. The range of 590 to 610 allows for 10 seconds
            // of timing slack.
            await using (await Portal.StartAsync("--clock-skew", "600"))
            {
                var result = await new TimeSyncService(owner).CheckOnceAsync();
                Assert.Equal(TimeSyncStatus.ClockSkew, result.Status);
                Assert.InRange(result.UtcDiffSeconds, 590, 610);
                await Portal.WaitUntil(() => Toast("_toast")?.IsVisible == true, what: "saat uyarısı");
                var toast = Toast("_toast")!;
                Click(toast, "btnYes");
                await Portal.WaitUntil(() => Find<TextBlock>(toast, "lblTitle").Text == "Bu platformda otomatik saat ayarı desteklenmiyor.", what: "desteklenmiyor");
                Click(toast, "btnNo");
                Assert.False(toast.IsVisible);
            }

            await using (await Portal.StartAsync())
            {
                // Only constructed, so that TimeSyncService.Instance exists for btnTimeSync and
                // for the checks below.
                new TimeSyncService(owner);
                var settings = new SettingsWindow();
                settings.Show();
                Click(settings, "btnTimeSync");
                await Portal.WaitUntil(() => Find<TextBlock>(settings, "lblTimeInfo").Text?.StartsWith("Saat doğru.") == true, what: "saat doğru");

                // Etc/GMT+5 differs from Europe/Istanbul, which was set above, so the check
                // reports TzMismatch.
                Environment.SetEnvironmentVariable("TZ", "Etc/GMT+5");
                Assert.Equal(TimeSyncStatus.TzMismatch, (await TimeSyncService.Instance!.CheckOnceAsync()).Status);
                await Portal.WaitUntil(() => Toast("_tzWarningToast")?.IsVisible == true, what: "saat dilimi uyarısı");
                Click(Toast("_tzWarningToast")!, "btnNo");
                // Once closed, the next check warns again, owned by the now visible board.
                owner.Show();
                await TimeSyncService.Instance.CheckOnceAsync();
                await Portal.WaitUntil(() => owner.OwnedWindows.OfType<TimeSyncToastWindow>().Any(), what: "ikinci saat dilimi uyarısı");
            }

            // With no portal running, there is nothing to compare against, so the check reports
            // NoSource.
            Assert.Equal(TimeSyncStatus.NoSource, (await new TimeSyncService(owner).CheckOnceAsync()).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
        }
    }
}
