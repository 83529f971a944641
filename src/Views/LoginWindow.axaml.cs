/*
 * Shows the sign-in form and prefills the user name from the last successful login, which is
 * stored in an INI entry as Base64-encoded JSON. The login button sends the credentials through
 * ClientService. On success, the returned user becomes AppVariable.Client and is saved back to
 * that entry, LoginSuccess is set and the window closes; otherwise an error label is shown.
 */
using System;
using System.Text.Json;
using Avalonia.Controls;

using Avalonia.Interactivity;
using ClassroomCrossApp.Dto;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Models;
using ClassroomCrossApp.Services;
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Views;

public partial class LoginWindow : Window
{
    private readonly ClientService _clientService = new();

    /// <summary>
    /// Stays false unless a login returned a user that deserialized, since only the click handler
    /// sets it, right before closing.
    /// </summary>
    public bool LoginSuccess { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        lblVersion.Text = "Vers : " + AppVariable.AppVersion;

        try
        {
            // Reads the key BtnLogin_Click writes and uses only UserName, so the password box
            // always opens empty.
            var saved = IniFile.Read("LocalSettings", "LoginInfoPass");
            if (!string.IsNullOrWhiteSpace(saved))
            {
                var json = Base64Helper.Decode(saved);
                var last = JsonSerializer.Deserialize<LoginClient>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (last != null)
                    txtUsername.Text = last.UserName;
            }
        }
        catch
        {
            // Sessiz devam — kayıt bozuksa boş açılsın
        }
    }

    private async void BtnLogin_Click(object? sender, RoutedEventArgs e)
    {
        // Trimming turns a name of only spaces into an empty string, which the check below
        // rejects.
        var username = txtUsername.Text?.Trim();
        var password = txtPassword.Text;

        // A missing password is sent as an empty string; only the user name is checked for blanks.
        if (password == null) password = "";

        if (string.IsNullOrWhiteSpace(username))
        {
            ShowError("Kullanıcı adı boş bırakılamaz.");
            return;
        }

        // Buton kilitlen, bekleme göster
        btnLogin.IsEnabled = false;
        btnLogin.Content = "Giriş yapılıyor...";
        lblLoginInfo.Text = "Giriş yapılıyor...";
        lblLoginInfo.IsVisible = true;
        HideError();

        try
        {
            // API'ye giriş isteği
            ResultDto result = await _clientService.Login(username, password);


            // A failed result, null ReturnData or JSON that deserializes to null all reach the
            // error below, which prefers the service's ErrorMessage.
            if (result.Success && result.ReturnData != null)
            {
                // ReturnData'daki kullanıcı bilgisini al
                var json = result.ReturnData.ToString();
                var user = JsonSerializer.Deserialize<LoginClient>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (user != null)
                {
                    AppVariable.Client = user;

                    // Son kullanıcıyı base64 olarak kaydet
                    var userJson = JsonSerializer.Serialize(user);
                    IniFile.Write("LocalSettings", "LoginInfoPass", Base64Helper.Encode(userJson));

                    LoginSuccess = true;
                    Close();
                    return;
                }
            }

            // Giriş başarısız
            ShowError(result.ErrorMessage ?? "Giriş başarısız. Bilgilerinizi kontrol ediniz.");
        }
        catch (Exception ex)
        {
            // Any exception, deserialization included, is logged with its full text but reported
            // as a connection error.
            Log.HataLoguYaz(ex.ToString(), "LoginWindow.BtnLogin_Click");
            ShowError("Bağlantı hatası. Lütfen tekrar deneyiniz.");
        }
        finally
        {
            // Runs on every path, including after Close, so the button is never left disabled
            // and the in-progress line never stays after a failed attempt.
            btnLogin.IsEnabled = true;
            btnLogin.Content = "Giriş Yap";
            lblLoginInfo.IsVisible = false;
        }
    }

    private void ShowError(string message)
    {
        lblError.Text = message;
        lblError.IsVisible = true;
    }

    private void HideError()
    {
        lblError.IsVisible = false;
    }
}
