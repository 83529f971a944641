using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Services;

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public string? Version { get; set; }
    public string? DownloadUrl { get; set; }
}

/// <summary>
/// Portalın /update/latest yanıtını AppVariable.AppVersion ile kıyaslar. Paket, yayınlanmış
/// programın düz bir zip'idir (version.txt dahil); veri klasörüne indirilir, program klasörüne
/// açılır ve program yeniden başlatılır. Hatalar loglanır, program mevcut sürümle devam eder.
/// </summary>
public class UpdateService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions _readOptions = new() { PropertyNameCaseInsensitive = true };
    private Timer? _timer;

    private static string PackagePath => Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "update.zip");

    public bool HasPendingUpdate() => File.Exists(PackagePath);

    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        try
        {
            var url = $"{Settings.EndPointUrl}/update/latest?platform={Uri.EscapeDataString(RuntimeInformation.RuntimeIdentifier)}";
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var json = await httpClient.GetStringAsync(url);
            var result = JsonSerializer.Deserialize<UpdateCheckResult>(json, _readOptions) ?? new UpdateCheckResult();
            result.IsUpdateAvailable = !string.IsNullOrWhiteSpace(result.DownloadUrl) && IsNewer(result.Version, AppVariable.AppVersion);
            Log.CalismaLogu($"Güncelleme kontrolü: sunucu={result.Version ?? "-"} mevcut={AppVariable.AppVersion} yeni={result.IsUpdateAvailable}", "UpdateService.CheckForUpdateAsync");
            return result;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz("Güncelleme kontrolü başarısız: " + ex.Message, "UpdateService.CheckForUpdateAsync");
            return new UpdateCheckResult();
        }
    }

    /// <summary>
    /// Compares dotted numeric versions; a missing or unparsable one is never newer.
    /// </summary>
    public static bool IsNewer(string? candidate, string current)
    {
        return Version.TryParse(candidate?.Trim().TrimStart('v', 'V'), out var c)
            && Version.TryParse(current.Trim().TrimStart('v', 'V'), out var v)
            && c > v;
    }

    /// <summary>
    /// Downloads to a temporary name first, so an interrupted download never counts as pending.
    /// </summary>
    public async Task<bool> DownloadUpdateAsync(UpdateCheckResult result)
    {
        if (!result.IsUpdateAvailable || string.IsNullOrWhiteSpace(result.DownloadUrl)) return false;
        var partPath = PackagePath + ".part";
        try
        {
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var bytes = await httpClient.GetByteArrayAsync(result.DownloadUrl);
            Directory.CreateDirectory(AppVariable.AppFolderPath_WithoutSeparator);
            await File.WriteAllBytesAsync(partPath, bytes);
            File.Move(partPath, PackagePath, overwrite: true);
            Log.CalismaLogu($"Güncelleme indirildi: {result.Version} ({bytes.Length} byte)", "UpdateService.DownloadUpdateAsync");
            return true;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz("Güncelleme indirilemedi: " + ex.Message, "UpdateService.DownloadUpdateAsync");
            try { File.Delete(partPath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Unpacks into a staging folder, then moves each file over the program's folder (a rename,
    /// so files the running process has open stay intact). The package is removed either way;
    /// only a successful apply restarts.
    /// </summary>
    public void ApplyPendingUpdateAndRestart()
    {
        var appDir = AppContext.BaseDirectory;
        var staging = Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "update_staging");
        try
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            ZipFile.ExtractToDirectory(PackagePath, staging);
            foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(appDir, Path.GetRelativePath(staging, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target, overwrite: true);
            }
            Log.CalismaLogu("Güncelleme uygulandı, program yeniden başlatılıyor", "UpdateService.ApplyPendingUpdateAndRestart");
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz("Güncelleme uygulanamadı, program mevcut sürümle devam ediyor: " + ex.Message, "UpdateService.ApplyPendingUpdateAndRestart");
            return;
        }
        finally
        {
            try { File.Delete(PackagePath); } catch { }
            try { Directory.Delete(staging, recursive: true); } catch { }
        }
        RestartApplication();
    }

    public void StartPeriodicCheck()
    {
        _timer = new Timer(async _ =>
        {
            try
            {
                var result = await CheckForUpdateAsync();
                if (result.IsUpdateAvailable && await DownloadUpdateAsync(result))
                    ApplyPendingUpdateAndRestart();
            }
            catch (Exception ex) { Log.HataLoguYaz(ex.ToString(), "UpdateService.StartPeriodicCheck"); }
        }, null, CheckInterval, CheckInterval);
    }

    /// <summary>
    /// Starts this program again with the same arguments and ends this process; the new instance
    /// takes over through the single-instance lock.
    /// </summary>
    public static void RestartApplication()
    {
        var (fileName, arguments) = AutoStartHelper.StartCommand();
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var arg in arguments.Concat(Environment.GetCommandLineArgs().Skip(1)))
            psi.ArgumentList.Add(arg);
        Log.CalismaLogu("Program yeniden başlatılıyor", "UpdateService.RestartApplication");
        Process.Start(psi);
        Environment.Exit(0);
    }
}
