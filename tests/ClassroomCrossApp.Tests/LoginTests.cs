/*
 * Drives LoginWindow through its controls, and App's private TryAutoLogin through reflection. The
 * stored login lives under LocalSettings/LoginInfoPass as Base64-encoded JSON; a successful
 * sign-in writes it and auto-login reads it back. A damaged record must fail auto-login and write
 * one error log.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Static;
using ClassroomCrossApp.Views;

namespace ClassroomCrossApp.Tests;

public class LoginTests
{
    private static async Task<string?> TryLogin(LoginWindow window, string user, string password)
    {
        window.FindControl<TextBox>("txtUsername")!.Text = user;
        window.FindControl<TextBox>("txtPassword")!.Text = password;
        var button = window.FindControl<Button>("btnLogin")!;
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // btnLogin becoming enabled again marks the end of the attempt. lblError is read only when
        // it is visible.
        await Portal.WaitUntil(() => button.IsEnabled, what: "giriş yanıtı");
        var error = window.FindControl<TextBlock>("lblError")!;
        return error.IsVisible ? error.Text : null;
    }

    [AvaloniaFact]
    public async Task Sign_in_shows_errors_then_stores_the_login_record()
    {
        await using var portal = await Portal.StartAsync();
        var window = new LoginWindow();
        window.Show();

        Assert.Equal("Kullanıcı adı boş bırakılamaz.", await TryLogin(window, "  ", "1234"));
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", await TryLogin(window, "sinif1", "yanlis"));
        Assert.False(window.LoginSuccess);

        Assert.Null(await TryLogin(window, "sinif1", "1234"));
        Assert.True(window.LoginSuccess);
        // A successful sign-in fills AppVariable.Client, here with Id 1.
        Assert.Equal(1, AppVariable.Client.Id);
        Assert.Contains("sinif1", Base64Helper.Decode(IniFile.Read("LocalSettings", "LoginInfoPass")));
        // A new LoginWindow fills its username box from the stored record.
        Assert.Equal("sinif1", new LoginWindow().FindControl<TextBox>("txtUsername")!.Text);
    }

    [AvaloniaFact]
    public void Auto_login_uses_a_stored_record_and_logs_a_damaged_one()
    {
        Portal.Fresh();
        var tryAutoLogin = typeof(App).GetMethod("TryAutoLogin", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // TryAutoLogin is private, so it is invoked by reflection. The returned Task<bool> is
        // blocked on with .Result.
        bool AutoLogin() => ((Task<bool>)tryAutoLogin.Invoke(new App(), null)!).Result;

        // Portal.Fresh leaves no stored record, so auto-login fails.
        Assert.False(AutoLogin());

        IniFile.Write("LocalSettings", "LoginInfoPass", Base64Helper.Encode("{\"Id\":7,\"UserName\":\"sinif7\",\"Token\":\"t\"}"));
        Assert.True(AutoLogin());
        Assert.Equal("sinif7", AppVariable.Client.UserName);

        IniFile.Write("LocalSettings", "LoginInfoPass", "bozuk-kayit!");
        Assert.False(AutoLogin());
        var logs = Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "Logs", "Sinif");
        // Single() requires exactly one Hata_* file in Logs/Sinif.
        Assert.Contains("App.TryAutoLogin", File.ReadAllText(Directory.GetFiles(logs, "Hata_*").Single()));
    }
}
