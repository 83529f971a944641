using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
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
        Find<CheckBox>(window, "chAnonsGelinceProgramOneGelsin").IsChecked = true;
        Find<CheckBox>(window, "chUykuModuEngelle").IsChecked = true;
        Find<CheckBox>(window, "chYeniAnonsGelirseBeklemeSuresiniDikkateAlma").IsChecked = true;
        Find<TextBox>(window, "txtLocalServerKiosk").Text = " 10.77.0.2 ";
        Find<CheckBox>(window, "chSignalROnKiosk").IsChecked = true;
        Find<NumericUpDown>(window, "nmOgrenciAdAnonsTekrari").Value = 3;
        Find<NumericUpDown>(window, "nmBilgiEkranSuresi").Value = 20;
        Find<CheckBox>(window, "chOtomatikGizle").IsChecked = true;
        Find<ComboBox>(window, "cmbOtomatikKapanmaSuresi").SelectedIndex = 4;
        window.Close();

        GlobalSettings.AppSetting = new AppSetting();
        GlobalSettings.LoadSettings();
        var s = GlobalSettings.AppSetting;
        Assert.True(s.IsTopmostApp && s.NoSleepMode && s.YeniAnonsGelirseBeklemeSuresiniDikkateAlma && s.AnonsIcinKioskBaglan && s.AnonsPaneliOtomatikGizle);
        Assert.Equal(("10.77.0.2", 3, 20, 5), (s.SocketUrlOnKiosk, s.OgrenciAdAnonsTekrarSayisi, s.BilgiEkrandaBeklemeSuresi, s.OtomatikKapanmaSuresiDk));

        var next = new SettingsWindow();
        next.Show();
        Assert.True(Find<CheckBox>(next, "chSignalROnKiosk").IsChecked);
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
        Assert.Equal("", IniFile.Read("LocalSettings", "LoginInfoPass"));
    }

    [AvaloniaFact]
    public async Task Time_check_reports_skew_wrong_zone_in_sync_and_no_source()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        var owner = new Window();
        owner.Show();
        try
        {
            Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul");
            await using (await Portal.StartAsync("--clock-skew", "600"))
            {
                var result = await new TimeSyncService(owner).CheckOnceAsync();
                Assert.Equal(TimeSyncStatus.ClockSkew, result.Status);
                Assert.InRange(result.UtcDiffSeconds, 590, 610);
                await Portal.WaitUntil(() => owner.OwnedWindows.OfType<TimeSyncToastWindow>().Any(), what: "saat uyarısı");
                var toast = owner.OwnedWindows.OfType<TimeSyncToastWindow>().Single();
                Click(toast, "btnYes");
                await Portal.WaitUntil(() => Find<TextBlock>(toast, "lblTitle").Text == "Bu platformda otomatik saat ayarı desteklenmiyor.", what: "desteklenmiyor");
                Click(toast, "btnNo");
                Assert.False(toast.IsVisible);
            }

            await using (await Portal.StartAsync())
            {
                new TimeSyncService(owner);
                var settings = new SettingsWindow();
                settings.Show();
                Click(settings, "btnTimeSync");
                await Portal.WaitUntil(() => Find<TextBlock>(settings, "lblTimeInfo").Text?.StartsWith("Saat doğru.") == true, what: "saat doğru");

                Environment.SetEnvironmentVariable("TZ", "Etc/GMT+5");
                Assert.Equal(TimeSyncStatus.TzMismatch, (await TimeSyncService.Instance!.CheckOnceAsync()).Status);
            }

            Assert.Equal(TimeSyncStatus.NoSource, (await new TimeSyncService(owner).CheckOnceAsync()).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
        }
    }
}
