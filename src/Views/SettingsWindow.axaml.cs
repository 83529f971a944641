/*
 * Shows and edits the app's settings: on open it copies values from GlobalSettings.AppSetting into
 * the controls, and afterwards each control's change handler writes its value back and saves
 * straight away. The _isLoaded flag stays false until OnOpened has filled every control, so the
 * handlers do not save while the window is still being populated. On Windows it also shows an HKCU
 * Run checkbox and a Task Scheduler section. That section queries the task's status, shows it in a
 * label and lets the user install, uninstall or re-check. The logout button clears the stored
 * login entries and closes the window with LogoutRequested set.
 */
using System;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Static;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace ClassroomCrossApp.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Setting IsChecked, Value, Text or SelectedIndex in OnOpened raises the matching Changed
    /// handlers. Each handler returns early while this is false, and it becomes true only as the
    /// last step of OnOpened.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Starts as Unknown and changes only through RefreshTaskSchedulerStatusAsync, which returns
    /// early off Windows. The toggle button decides between install, uninstall and re-check from
    /// this value.
    /// </summary>
    private WindowsTaskSchedulerHelper.InstallStatus _taskSchedulerStatus = WindowsTaskSchedulerHelper.InstallStatus.Unknown;
    /// <summary>
    /// Set only by BtnHesaptanCikis_Click just before Close, so the window's owner can read it once
    /// the window has closed.
    /// </summary>
    public bool LogoutRequested { get; private set; } = false;

    public SettingsWindow()
    {
        InitializeComponent();
        // Controls are filled in the Opened event rather than here, so Screens and the window's
        // own MaxHeight are available when OnOpened runs.
        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Pencere içeriği ekrandan taşarsa içerik kaydırılabilsin diye
        // MaxHeight'i çalışma alanının %90'ıyla sınırla.
        try
        {
            var screen = Screens.Primary;
            if (screen != null)
            {
                // WorkingArea is in physical pixels, and dividing by Scaling turns it into
                // device-independent units. For example, 1080 px at 1.5 scaling gives 720, and 90%
                // of that gives a 648 cap. A non-positive Scaling is treated as 1.
                double scaling = screen.Scaling > 0 ? screen.Scaling : 1.0;
                double workingHeight = screen.WorkingArea.Height / scaling;
                double maxByScreen   = workingHeight * 0.9;
                // Only lowers MaxHeight and never raises it above the value already set.
                if (maxByScreen > 0 && maxByScreen < this.MaxHeight)
                    this.MaxHeight = maxByScreen;
            }
        }
        catch { /* ekran bilgisi alınamadıysa mevcut değerle devam et */ }

        chAnonsGelinceProgramOneGelsin.IsChecked  = GlobalSettings.AppSetting.IsTopmostApp;
        chUykuModuEngelle.IsChecked               = GlobalSettings.AppSetting.NoSleepMode;
        chYeniAnonsGelirseBeklemeSuresiniDikkateAlma.IsChecked = GlobalSettings.AppSetting.YeniAnonsGelirseBeklemeSuresiniDikkateAlma;
        nmOgrenciAdAnonsTekrari.Value             = GlobalSettings.AppSetting.OgrenciAdAnonsTekrarSayisi;
        nmBilgiEkranSuresi.Value                  = GlobalSettings.AppSetting.BilgiEkrandaBeklemeSuresi;
        chSignalROnKiosk.IsChecked                = GlobalSettings.AppSetting.AnonsIcinKioskBaglan;
        // When no address is stored, a fixed fallback address is shown in the box.
        txtLocalServerKiosk.Text                  = GlobalSettings.AppSetting.SocketUrlOnKiosk ?? "192.168.1.103";
        txtLocalServerKiosk.IsEnabled             = GlobalSettings.AppSetting.AnonsIcinKioskBaglan;
        chOtomatikGizle.IsChecked                 = GlobalSettings.AppSetting.AnonsPaneliOtomatikGizle;
        pnlOtomatikGizleSuresi.IsVisible          = GlobalSettings.AppSetting.AnonsPaneliOtomatikGizle;

        // Panel otomatik kapanma süresi (0 / 1 / 2 / 3 / 5 / 10 dk)
        int[] dakikaDegerleri = { 0, 1, 2, 3, 5, 10 };
        int mevcutDakika       = GlobalSettings.AppSetting.OtomatikKapanmaSuresiDk;
        int idx                = Array.IndexOf(dakikaDegerleri, mevcutDakika);
        // Maps the stored minutes to a combo index through the array. A value missing from the
        // array, such as 7, gives -1 and selects index 3, which is 3 minutes. This changes only
        // the selection, not the stored setting.
        cmbOtomatikKapanmaSuresi.SelectedIndex = idx >= 0 ? idx : 3; // varsayılan 3 dk

        // Hesaptan çıkış düğmesini kullanıcı adıyla güncelle
        if (AppVariable.Client != null)
            btnHesaptanCikis.Content = $"Hesaptan Çıkış ({AppVariable.Client.UserName})";
            
        // Windows'a özel bölümleri yalnızca Windows'ta göster
        if (OperatingSystem.IsWindows())
        {
            chHkcuRun.IsVisible = true;
            // A stored null is shown as enabled.
            chHkcuRun.IsChecked = GlobalSettings.AppSetting.HkcuAutoStartEnabled ?? true;
            pnlTaskScheduler.IsVisible = true;
            sepTaskScheduler.IsVisible = true;
            // Not awaited, so OnOpened finishes and sets _isLoaded before the status query
            // completes.
            _ = RefreshTaskSchedulerStatusAsync();
        }

        _isLoaded = true;
    }

    private void ChHkcuRun_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_isLoaded) return;
        if (!OperatingSystem.IsWindows()) return;
        // IsChecked is bool?, and both null and false count as off.
        bool enable = chHkcuRun.IsChecked == true;
        if (enable)
            HkcuRunHelper.Enable();
        else
            HkcuRunHelper.Disable();
        // The registry change is applied first, and only then is the setting saved.
        GlobalSettings.AppSetting.HkcuAutoStartEnabled = enable;
        GlobalSettings.SaveSettings();
    }

    private async Task RefreshTaskSchedulerStatusAsync()
    {
        if (!OperatingSystem.IsWindows()) return;
        
        // Both buttons stay disabled while the query runs, so a toggle cannot act on a stale
        // status. The finally block re-enables them even if GetStatusAsync throws.
        btnTaskSchedulerToggle.IsEnabled = false;
        btnTaskSchedulerRefresh.IsEnabled = false;
        
        lblTaskSchedulerStatus.Text = "Durum kontrol ediliyor...";
        
        try
        {
            _taskSchedulerStatus = await WindowsTaskSchedulerHelper.GetStatusAsync();
            UpdateTaskSchedulerUi();
        }
        finally
        {
            btnTaskSchedulerToggle.IsEnabled = true;
            btnTaskSchedulerRefresh.IsEnabled = true;
        }
    }

    private void UpdateTaskSchedulerUi()
    {
        // Each status sets a label and a button caption. Any value not listed, including Unknown,
        // falls to default and shows the button as a retry.
        switch (_taskSchedulerStatus)
        {
            case WindowsTaskSchedulerHelper.InstallStatus.Installed:
                lblTaskSchedulerStatus.Text = "✓ Otomatik başlatma aktif";
                btnTaskSchedulerToggle.Content = "Kaldır";
                break;
            case WindowsTaskSchedulerHelper.InstallStatus.InstalledButDisabled:
                lblTaskSchedulerStatus.Text = "⚠ Görev devre dışı";
                btnTaskSchedulerToggle.Content = "Kaldır";
                break;
            case WindowsTaskSchedulerHelper.InstallStatus.NotInstalled:
                lblTaskSchedulerStatus.Text = "Otomatik başlatma kurulu değil";
                btnTaskSchedulerToggle.Content = "Etkinleştir";
                break;
            default:
                lblTaskSchedulerStatus.Text = "Durum bilinmiyor";
                btnTaskSchedulerToggle.Content = "Yeniden Dene";
                break;
        }
    }

    private async void BtnTaskSchedulerToggle_Click(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows()) return;
        
        // An unknown status shows the button as "Yeniden Dene": it checks the status again and
        // neither installs nor uninstalls.
        if (_taskSchedulerStatus == WindowsTaskSchedulerHelper.InstallStatus.Unknown)
        {
            await RefreshTaskSchedulerStatusAsync();
            return;
        }

        // Buttons are disabled during install or uninstall. The refresh at the end re-enables them
        // in its finally block.
        btnTaskSchedulerToggle.IsEnabled = false;
        btnTaskSchedulerRefresh.IsEnabled = false;
        
        // Only NotInstalled leads to install. Installed and InstalledButDisabled lead to
        // uninstall.
        var result = _taskSchedulerStatus == WindowsTaskSchedulerHelper.InstallStatus.NotInstalled
            ? await WindowsTaskSchedulerHelper.InstallAsync()
            : await WindowsTaskSchedulerHelper.UninstallAsync();
        
        // The message is set only here and stays visible after the refresh that follows.
        lblTaskSchedulerMessage.Text = (result.Success ? "✓ " : "✗ ") + result.Message;
        lblTaskSchedulerMessage.IsVisible = true;
        
        await RefreshTaskSchedulerStatusAsync();
    }

    private async void BtnTaskSchedulerRefresh_Click(object? sender, RoutedEventArgs e)
    {
        await RefreshTaskSchedulerStatusAsync();
    }

    private void ChAnonsGelinceProgramOneGelsin_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_isLoaded) return;
        GlobalSettings.AppSetting.IsTopmostApp = chAnonsGelinceProgramOneGelsin.IsChecked == true;
        GlobalSettings.SaveSettings();
    }

    private void ChUykuModuEngelle_Changed(object? sender, RoutedEventArgs? e)
    {
        if (!_isLoaded) return;
        GlobalSettings.AppSetting.NoSleepMode = chUykuModuEngelle.IsChecked == true;
        GlobalSettings.SaveSettings();
    }

    private void ChYeniAnonsGelirse_Changed(object? sender, RoutedEventArgs? e)
    {
        if (!_isLoaded) return;
        GlobalSettings.AppSetting.YeniAnonsGelirseBeklemeSuresiniDikkateAlma = chYeniAnonsGelirseBeklemeSuresiniDikkateAlma.IsChecked == true;
        GlobalSettings.SaveSettings();
    }

    private void ChSignalROnKiosk_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_isLoaded) return;
        GlobalSettings.AppSetting.AnonsIcinKioskBaglan = chSignalROnKiosk.IsChecked == true;
        // The address box is editable only while the kiosk connection is enabled.
        txtLocalServerKiosk.IsEnabled = chSignalROnKiosk.IsChecked == true;
        
        // Blank text keeps the previously stored address. The address is saved when this
        // checkbox changes and, through the text box's TextChanged, when the text is edited.
        if (!string.IsNullOrWhiteSpace(txtLocalServerKiosk.Text))
            GlobalSettings.AppSetting.SocketUrlOnKiosk = txtLocalServerKiosk.Text.Trim();

        GlobalSettings.SaveSettings();
    }

    private void NmOgrenciAdAnonsTekrari_Changed(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (!_isLoaded) return;
        // A null Value falls back to 1. The decimal-to-int cast truncates, so 2.7 becomes 2.
        GlobalSettings.AppSetting.OgrenciAdAnonsTekrarSayisi = (int)(nmOgrenciAdAnonsTekrari.Value ?? 1);
        GlobalSettings.SaveSettings();
    }

    private void NmBilgiEkranSuresi_Changed(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (!_isLoaded) return;
        // A null Value falls back to 12. Fractions are truncated as above.
        GlobalSettings.AppSetting.BilgiEkrandaBeklemeSuresi = (int)(nmBilgiEkranSuresi.Value ?? 12);
        GlobalSettings.SaveSettings();
    }

    private void ChOtomatikGizle_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_isLoaded) return;
        // The duration panel is shown only while auto-hide is on.
        bool acik = chOtomatikGizle.IsChecked == true;
        GlobalSettings.AppSetting.AnonsPaneliOtomatikGizle = acik;
        pnlOtomatikGizleSuresi.IsVisible = acik;
        GlobalSettings.SaveSettings();
    }

    private void CmbOtomatikKapanmaSuresi_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!_isLoaded) return;
        // This array must stay identical to the one in OnOpened and in the same order as the
        // combo's items. Index 4 saves 5 minutes, and -1 (no selection) saves 3.
        int[] dakikaDegerleri = { 0, 1, 2, 3, 5, 10 };
        int idx = cmbOtomatikKapanmaSuresi.SelectedIndex;
        GlobalSettings.AppSetting.OtomatikKapanmaSuresiDk = (idx >= 0 && idx < dakikaDegerleri.Length)
            ? dakikaDegerleri[idx] : 3;
        GlobalSettings.SaveSettings();
    }

    private void BtnHesaptanCikis_Click(object? sender, RoutedEventArgs e)
    {
        // Both stored login entries are overwritten with empty strings before the window closes.
        IniFile.Write("LocalSettings", "LoginInfo", "");
        IniFile.Write("LocalSettings", "LoginInfoPass", "");
        LogoutRequested = true;
        Close();
    }
    private async void BtnTimeSync_Click(object? sender, RoutedEventArgs e)
    {
        // The button is disabled until the check finishes, and the finally block re-enables it.
        btnTimeSync.IsEnabled = false;
        lblTimeInfo.Text      = "";
        try
        {
            if (Services.TimeSyncService.Instance != null)
            {
                var result = await Services.TimeSyncService.Instance.CheckOnceAsync();
                // Only an Ok status writes a message, showing the UTC difference rounded to whole
                // seconds. Any other status leaves the label empty, as it was cleared above.
                if (result.Status == Services.TimeSyncStatus.Ok)
                    lblTimeInfo.Text = $"Saat doğru. Fark: {result.UtcDiffSeconds:F0} saniye.";
            }
            else
            {
                lblTimeInfo.Text = "TimeSync servisi henüz başlatılmadı.";
            }
        }
        catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), nameof(BtnTimeSync_Click), ""); }
        finally { btnTimeSync.IsEnabled = true; }
    }
}
