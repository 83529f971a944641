/*
 * Tests UpdateService against a portal started for each test: one with an offered package, one
 * with no offer, one applying a corrupt pending package, and pure version comparison. The async
 * tests start the portal before creating the service, then call check, download and the pending
 * query in that order, because the download takes the check's result.
 */
using System.IO.Compression;
using ClassroomCrossApp.Services;
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Tests;

public class UpdateTests
{
    [Fact]
    public async Task A_newer_version_is_downloaded_and_waits_as_pending()
    {
        // A real zip archive with a single version.txt entry is built in a fresh temp directory
        // and handed to the portal as the offered package.
        var package = Path.Combine(Directory.CreateTempSubdirectory("package").FullName, "update.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("version.txt").Open()))
                writer.Write("99.0.0");
        await using var portal = await Portal.StartAsync("--update-package", package, "--update-version", "99.0.0");
        var service = new UpdateService();

        var result = await service.CheckForUpdateAsync();

        Assert.True(result.IsUpdateAvailable);
        Assert.True(await service.DownloadUpdateAsync(result));
        Assert.True(service.HasPendingUpdate());
    }

    [Fact]
    public async Task Without_an_offer_there_is_nothing_to_download()
    {
        await using var portal = await Portal.StartAsync();
        var service = new UpdateService();

        var result = await service.CheckForUpdateAsync();

        Assert.False(result.IsUpdateAvailable);
        Assert.False(await service.DownloadUpdateAsync(result));
        Assert.False(service.HasPendingUpdate());
    }

    [Fact]
    public void A_damaged_package_is_logged_removed_and_the_program_goes_on()
    {
        Portal.Fresh();
        // Plain text written to update.zip in the app folder stands in for a corrupt pending
        // update.
        File.WriteAllText(Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "update.zip"), "zip değil");
        var service = new UpdateService();

        // This call must not throw. The assertions expect the file to be removed and an error log
        // entry written.
        service.ApplyPendingUpdateAndRestart();

        Assert.False(service.HasPendingUpdate());
        var logs = Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "Logs", "Sinif");
        Assert.Contains("Güncelleme uygulanamadı", File.ReadAllText(Directory.GetFiles(logs, "Hata_*").Single()));
    }

    /// <summary>
    /// These cases show a numeric, per-component comparison: 1.2.10 is newer than 1.2.9 even though
    /// it sorts lower as text. Equal, older, null and non-numeric candidates are not newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("1.0.0", "2.0.0", false)]
    [InlineData(null, "1.0.0", false)]
    [InlineData("yeni", "1.0.0", false)]
    public void Version_comparison(string? candidate, string current, bool newer) =>
        Assert.Equal(newer, UpdateService.IsNewer(candidate, current));
}
