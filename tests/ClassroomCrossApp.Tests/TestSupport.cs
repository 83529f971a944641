using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Models;
using ClassroomCrossApp.Static;
using Microsoft.AspNetCore.Builder;
using PortalStub;

[assembly: AvaloniaTestApplication(typeof(ClassroomCrossApp.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One application for the whole run: a per-test reset clears the UI dispatcher, and a pool
// thread still posting from an earlier test would then create one that cannot run frames.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace ClassroomCrossApp.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// One stand-in portal per test on its own port (a client left from an earlier test cannot reach
/// it), a fresh data folder and default settings. KIOSK_ADDR comes from isolated.sh.
/// </summary>
public sealed class Portal : IAsyncDisposable
{
    private static int _nextPort = 5090;
    public static string KioskAddress => Environment.GetEnvironmentVariable("KIOSK_ADDR")
        ?? throw new InvalidOperationException("Testler isolated.sh içinde çalışmalı (README)");

    public WebApplication App { get; }
    public StubState State => (StubState)App.Services.GetService(typeof(StubState))!;
    public HttpClient Http { get; }

    private Portal(WebApplication app, int port)
    {
        App = app;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public static async Task<Portal> StartAsync(params string[] args)
    {
        Fresh();
        var port = _nextPort++;
        var app = Stub.Create(["--port", port.ToString(), "--shutdownTimeoutSeconds", "1", .. args]);
        await app.StartAsync();
        Settings.EndPointUrl = $"http://127.0.0.1:{port}/api";
        Settings.SocketUrl = $"http://127.0.0.1:{port}";
        return new Portal(app, port);
    }

    /// <summary>
    /// A new data folder and default settings, as on a first start.
    /// </summary>
    public static void Fresh()
    {
        AppVariable.AppFolderPath_WithoutSeparator = Directory.CreateTempSubdirectory("classroom").FullName;
        GlobalSettings.AppSetting = new AppSetting { BilgiEkrandaBeklemeSuresi = 1 };
        AppVariable.Client = null!;
    }

    public void SignIn(int id = 1)
    {
        var user = State.Users.First(u => u.Id == id);
        AppVariable.Client = new LoginClient { Id = user.Id, UserName = user.UserName, Token = StubState.TokenFor(user), SchoolCode = user.SchoolCode };
    }

    public async Task<StubAnnouncement> AnnounceAsync(object request)
    {
        var response = await Http.PostAsJsonAsync("/stub/announce", request);
        response.EnsureSuccessStatusCode();
        var id = (await response.Content.ReadFromJsonAsync<StubAnnouncement>())!.Id;
        return State.Announcements[id];
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>
    /// Polls while the UI dispatcher keeps running, so posted UI work goes on.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 15, string what = "")
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Beklenen olmadı: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}
