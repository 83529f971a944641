using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Models;
using ClassroomCrossApp.Services;
using ClassroomCrossApp.Static;
using ClassroomCrossApp.Views;
using Log = ClassroomCrossApp.Helpers.Log;
using ClassroomCrossApp.Core;

namespace ClassroomCrossApp;

public partial class App : Avalonia.Application
{
    private UpdateService? _updateService;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the login window must not end the app before Window1 replaces it, and the
            // app keeps running from the tray with no visible window, so every exit path calls
            // Shutdown itself.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Portal API adresi (ortam değişkenleriyle bu makineye yönlendirilebilir)
            Settings.EndPointUrl = Environment.GetEnvironmentVariable("SOLVEREN_ENDPOINT_URL") ?? "https://webapi.solveren.example/api";
            Settings.SocketUrl = Environment.GetEnvironmentVariable("SOLVEREN_SOCKET_URL") ?? "https://socket.solveren.example";

            // Otomatik güncelleme servisi
            _updateService = new UpdateService();

            // Bekleyen güncelleme varsa uygula
            try
            {
                // A downloaded update is applied before any window opens. If applying it fails,
                // the error is logged and startup continues on the current version.
                if (_updateService.HasPendingUpdate())
                {
                    _updateService.ApplyPendingUpdateAndRestart();
                    // Uygulama yeniden başlatılacak, buradan devam etme
                }
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz("Güncelleme uygulama hatası, program devam ediyor: " + ex.Message, "App.PendingUpdate");
            }

            // Portala bağlı değilsen LoginWindow aç
            var autoLoginSuccess = await TryAutoLogin();
            if (!autoLoginSuccess)
            {
                var loginWindow = new LoginWindow();
                desktop.MainWindow = loginWindow;
                loginWindow.Show();

                // Only LoginSuccess leads on to Window1. Any other close must call Shutdown,
                // because with explicit shutdown mode the process would otherwise stay alive with
                // no window.
                loginWindow.Closed += (_, _) =>
                {
                    if (loginWindow.LoginSuccess)
                    {
                        // Giriş başarılı 
                        var mainWindow = new Window1();
                        desktop.MainWindow = mainWindow;

                        // AutoStart: Sistemle birlikte arka planda başlarken tamamen gizle
                        if (AppVariable.StartHiddenFromScheduler)
                        {
                            ApplyHiddenStart(mainWindow);
                        }
                        else
                        {
                            mainWindow.Show();
                        }
                    }
                    else
                    {
                        // Giriş iptal veya başarısız → uygulamayı kapat
                        desktop.Shutdown();
                    }
                };
            }
            else
            {
                var window1 = new Window1();
                desktop.MainWindow = window1;

                // AutoStart: Sistemle birlikte arka planda başlarken tamamen gizle
                if (AppVariable.StartHiddenFromScheduler)
                {
                    ApplyHiddenStart(window1);
                }
                else
                {
                    window1.Show();
                }
            }

            // Arka planda güncelleme kontrolü (LoginWindow/Window1 hazır olduktan sonra)
            _ = CheckForUpdateInBackground();

            // Periyodik güncelleme kontrolü başlat
            _updateService.StartPeriodicCheck();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Arka planda güncelleme kontrolü yapar.
    /// Önce LoginWindow'un veya Window1'in yüklenmesini bekler.
    /// Güncelleme indirildiyse uygulanır ve program yeniden başlatılır.
    /// </summary>
    private async Task CheckForUpdateInBackground()
    {
        // Login penceresinin tam açılmasını bekle
        await Task.Delay(2000);

        if (_updateService == null) return;

        var result = await _updateService.CheckForUpdateAsync();

        if (result.IsUpdateAvailable)
        {
            // Sessiz indir
            bool downloaded = await _updateService.DownloadUpdateAsync(result);

            if (downloaded)
            {
                _updateService.ApplyPendingUpdateAndRestart();
            }
        }
    }

    /// <summary>
    /// Every path completes synchronously, so the await in startup never yields. The stored value
    /// is Base64 of a LoginClient JSON object with property names matched case-insensitively. An
    /// empty value returns false without logging; a decode or JSON error is logged and also returns
    /// false. A JSON "null" deserializes to null and gives false.
    /// </summary>
    private Task<bool> TryAutoLogin()
    {
        try
        {
            string loginInfoPass = IniFile.Read("LocalSettings", "LoginInfoPass");

            if (string.IsNullOrWhiteSpace(loginInfoPass))
                return Task.FromResult(false);

            string json = Base64Helper.Decode(loginInfoPass);
            var client = JsonSerializer.Deserialize<LoginClient>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (client != null)
            {
                AppVariable.Client = client;
                return Task.FromResult(true);
            }
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz(ex.ToString(),"App.TryAutoLogin");
        }

        return Task.FromResult(false);
    }

    private void TrayIcon_Clicked(object sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void TrayMenu_Goster_Click(object sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void TrayMenu_PencereModu_Click(object sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow is Window1 mainWindow)
        {
            // Show first so a hidden window becomes visible before the mode is toggled.
            mainWindow.Show();
            // Toggles between borderless full-screen and a normal decorated window. The mode is read
            // from SystemDecorations, which survives a hide; on X11 a hidden window's WindowState reads Normal.
            if (mainWindow.SystemDecorations == SystemDecorations.None)
            {
                mainWindow.SystemDecorations = SystemDecorations.Full;
                mainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                mainWindow.SystemDecorations = SystemDecorations.None;
                mainWindow.WindowState = WindowState.FullScreen;
            }
            mainWindow.Activate();
        }
    }

    private async void TrayMenu_Ayarlar_Click(object sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
        {
            // The dialog needs a visible owner, so a hidden main window is shown first, the way
            // "Göster" shows it. A modal dialog locks its owner's size on X11, where the window
            // manager applies full screen a moment after Show, so that resize is awaited first
            // (at most a second).
            if (!desktop.MainWindow.IsVisible)
            {
                var size = desktop.MainWindow.ClientSize;
                var wasFullScreen = desktop.MainWindow.WindowState == WindowState.FullScreen;
                ShowMainWindow();
                for (var i = 0; i < 20 && !wasFullScreen && desktop.MainWindow.ClientSize == size; i++)
                    await Task.Delay(50);
            }

            var settingsWindow = new SettingsWindow();
            await settingsWindow.ShowDialog(desktop.MainWindow);
            (desktop.MainWindow as Window1)?.ApplyNoSleepMode();
            // Logging out from settings ends the app entirely.
            if (settingsWindow.LogoutRequested)
            {
                desktop.Shutdown();
            }
        }
    }

    private void TrayMenu_Kapat_Click(object sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// "Sistemle birlikte otomatik başlat" açıkken gelen --from-scheduler ile
    /// açılmışsa, ana pencere görev çubuğunda görünmeden açılır ve açıldığı anda gizlenir.
    /// Bu metod hem LoginWindow yolu hem de direkt Window1 açılan yol için
    /// tekrar kullanılabilsin diye ortak hale getirildi.
    /// </summary>
    private static void ApplyHiddenStart(Window1 mainWindow)
    {
        // These values make its first appearance minimized, off the taskbar and unfocused, and
        // the Opened handler then hides it and restores the normal values. The hide is posted:
        // Opened is raised while Show is still running, which would show the window again.
        mainWindow.ShowActivated = false;
        mainWindow.ShowInTaskbar = false;
        mainWindow.WindowState = WindowState.Minimized;

        // Declared as null first so the lambda can refer to itself and detach, which makes it run
        // only on the first Opened.
        EventHandler? once = null;
        once = (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(mainWindow.Hide);
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.ShowInTaskbar = true;
            mainWindow.ShowActivated = true;
            mainWindow.Opened -= once;
        };
        mainWindow.Opened += once;
        mainWindow.Show();
    }

    private void ShowMainWindow()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow is Window1 w)
        {
            // ShowInTaskbar is set again in case a hidden start cleared it. Showing from the tray
            // always ends in borderless full-screen.
            w.ShowInTaskbar = true;
            w.Show();
            w.SystemDecorations = SystemDecorations.None;
            w.WindowState = WindowState.FullScreen;
            w.Activate();
        }
    }
}
