/*
 * Plays announcement sounds on Linux by caching the file locally and then running an external
 * command-line player once per repetition, waiting for each run to exit. The instance keeps the
 * running player process and a cancellation source under one lock. PlayFromUrlAsync begins with
 * StopCurrent, so every call cancels the previous call's remaining repetitions and kills its
 * player.
 */
using System.Diagnostics;
using ClassroomCrossApp.Helpers;

namespace ClassroomCrossApp.Services.Audio
{
    /// <summary>
    /// Downloads the sound into FileCache and plays it with the first player found on the PATH.
    /// A new sound stops the one playing. Nothing is thrown: failures are logged.
    /// </summary>
    public class LinuxAudioService : IAudioService
    {
        /// <summary>
        /// List order is priority: the first name found in any PATH directory wins. ffplay needs
        /// -autoexit to exit when playback ends, and WaitForExitAsync relies on that exit.
        /// </summary>
        private static readonly (string Name, string[] Arguments)[] Players =
        {
            ("mpv", new[] { "--no-video", "--really-quiet" }),
            ("ffplay", new[] { "-nodisp", "-autoexit", "-loglevel", "quiet" }),
            ("mpg123", new[] { "-q" }),
            ("paplay", Array.Empty<string>()),
        };

        /// <summary>
        /// Shared by all instances. A download that takes longer than 30 seconds throws and is
        /// logged as a failed download.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly object _lock = new();
        private CancellationTokenSource? _cts;
        private Process? _current;

        public async Task PlayFromUrlAsync(string url, int repeatCount = 1)
        {
            StopCurrent();
            var cts = new CancellationTokenSource();
            // Publishing cts under the lock lets a later StopCurrent cancel this call even while
            // the download is still running.
            lock (_lock) _cts = cts;

            string file;
            try
            {
                file = await DownloadAsync(url, cts.Token);
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz($"Ses indirilemedi: {url} - {ex.Message}", "LinuxAudioService.PlayFromUrlAsync");
                return;
            }

            var player = FindPlayer();
            if (player is null)
            {
                Log.HataLoguYaz("Ses oynatıcı bulunamadı (mpv/ffplay/mpg123/paplay)", "LinuxAudioService.PlayFromUrlAsync");
                return;
            }

            // Repetitions replay the cached file without downloading it again. A repeatCount of 0
            // or less plays nothing.
            for (int i = 0; i < repeatCount && !cts.IsCancellationRequested; i++)
            {
                try
                {
                    var psi = new ProcessStartInfo(player.Value.Path) { UseShellExecute = false, CreateNoWindow = true };
                    foreach (var arg in player.Value.Arguments) psi.ArgumentList.Add(arg);
                    psi.ArgumentList.Add(file);
                    using var proc = Process.Start(psi)!;
                    lock (_lock) _current = proc;
                    // A StopCurrent from another call throws OperationCanceledException here and
                    // ends the loop. StopCurrent itself kills the player process, so this wait
                    // does not.
                    await proc.WaitForExitAsync(cts.Token);
                    Log.CalismaLogu($"Ses çalındı ({i + 1}/{repeatCount}): {Path.GetFileName(player.Value.Path)} exitCode={proc.ExitCode}", "LinuxAudioService.PlayFromUrlAsync");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.HataLoguYaz($"Ses çalınamadı: {ex.Message}", "LinuxAudioService.PlayFromUrlAsync");
                    break;
                }
                finally
                {
                    lock (_lock) _current = null;
                }
            }
        }

        public void StopCurrent()
        {
            lock (_lock)
            {
                // Exceptions from Cancel (raised by registered callbacks) and from Kill (for
                // example when the process exits in between) are swallowed so that StopCurrent
                // never throws.
                try { _cts?.Cancel(); } catch { }
                try
                {
                    if (_current is { HasExited: false }) _current.Kill();
                }
                catch { }
                _current = null;
            }
        }

        /// <summary>
        /// The file name comes from the URL's hash, so the same sound is downloaded once.
        /// </summary>
        private static async Task<string> DownloadAsync(string url, CancellationToken ct)
        {
            // Keeping only 16 hex characters makes collisions unlikely but not impossible. A URL
            // whose path has no extension is saved as .mp3, and a relative URL makes new Uri
            // throw, which the caller logs as a download failure.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..16];
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            var path = Path.Combine(FileCache.CacheFolder, hash + (string.IsNullOrEmpty(ext) ? ".mp3" : ext));
            // An existing cached file is used without checking its age or content.
            if (File.Exists(path)) return path;

            Directory.CreateDirectory(FileCache.CacheFolder);
            var bytes = await _httpClient.GetByteArrayAsync(url, ct);
            await File.WriteAllBytesAsync(path, bytes, ct);
            return path;
        }

        private static (string Path, string[] Arguments)? FindPlayer()
        {
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var (name, arguments) in Players)
            {
                foreach (var dir in dirs)
                {
                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate)) return (candidate, arguments);
                }
            }
            return null;
        }
    }
}
