/*
 * Starts the desktop app in a fixed order: it reads the --from-scheduler flag, enforces a single
 * running instance, picks the per-OS data folder, prepares folders and settings, reconciles
 * auto-start registration, and then runs the Avalonia lifetime. Single instance means a named
 * mutex on Windows and a PID lock file on Linux and macOS, and in both cases an older copy is
 * killed rather than this one exiting. Main's finally releases the mutex only after the UI
 * lifetime has ended.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Static;
using ClassroomCrossApp.Core;
using Avalonia.Controls.ApplicationLifetimes;

namespace ClassroomCrossApp;

internal static class Program
{
    // Tek örnek mutex'i - OS proses sonlandırılsa bile serbest bırakılır
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // --from-scheduler argümanı gelmişse globale işle
        if (args != null && Array.Exists(args, a => string.Equals(a, "--from-scheduler", StringComparison.OrdinalIgnoreCase)))
            AppVariable.StartHiddenFromScheduler = true;

        // Tek örnek koruması: önceki örnek kapatılamazsa çık
        if (!TryAcquireSingleInstance())
        {
            // Only the Windows branch can fail here, because the lock-file branch and other
            // platforms always return true.
            Console.WriteLine("SolveRen Anons zaten çalışıyor.");
            return;
        }

        try
        {
            // ── Linux: veri klasörü kullanıcı dizininde ──
            if (OperatingSystem.IsLinux())
            {
                // Only Linux and macOS override the folder; elsewhere the existing AppVariable
                // value is used as is.
                AppVariable.AppFolderPath_WithoutSeparator = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SolveRen", "classroom");
            }

            // ── macOS: dotnet publish self-contained app uses Library/Application Support ──
            if (OperatingSystem.IsMacOS())
            {
                AppVariable.AppFolderPath_WithoutSeparator = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "SolveRen", "classroom");
            }

            // Tüm çalışma zamanı dizinlerini oluştur
            Directory.CreateDirectory(AppVariable.AppFolderPath_WithoutSeparator);
            // Creating the nested path also creates the intermediate Logs folder.
            Directory.CreateDirectory(Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "Logs", "Sinif"));

            // 7 günden eski geçici dosyaları temizle
            FileCache.CleanupOldFiles(7);
            // Settings must be loaded before the Windows block below reads AppSetting.
            GlobalSettings.LoadSettings();

            Log.CalismaLogu("AppVersion: " + AppVariable.AppVersion, "Program.Main");

            // ── Linux AutoStart & Desktop Shortcut ──
            if (OperatingSystem.IsLinux())
            {
                try
                {
                    AutoStartHelper.EnsureDesktopShortcut();
                    AutoStartHelper.EnsureAutoStart();
                }
                catch { }
            }

            // ── Windows HKCU Run registry ──
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // A null value marks a first run, which turns auto-start on and saves that
                    // choice. A true value re-adds the Run entry if it is missing, and a false
                    // value removes one that exists.
                    var hkcu = GlobalSettings.AppSetting.HkcuAutoStartEnabled;
                    if (!hkcu.HasValue)
                    {
                        GlobalSettings.AppSetting.HkcuAutoStartEnabled = true;
                        HkcuRunHelper.Enable();
                        GlobalSettings.SaveSettings();
                    }
                    else if (hkcu.Value)
                    {
                        if (!HkcuRunHelper.IsEnabled()) HkcuRunHelper.Enable();
                    }
                    else
                    {
                        if (HkcuRunHelper.IsEnabled()) HkcuRunHelper.Disable();
                    }
                }
                catch { }
            }

            // This call blocks until the desktop lifetime shuts down, so the finally block runs
            // only after the app has exited.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // On non-Windows platforms the field stays null, so both calls do nothing; on Windows
            // the Main thread owns the mutex through initiallyOwned.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
    }

    /// <summary>
    /// Windows'ta adlandırılmış mutex, Linux/macOS'ta lock dosyası ile
    /// tek örnek çalışmayı sağlar; önceki örnek varsa kapatılır.
    /// </summary>
    private static bool TryAcquireSingleInstance()
    {
        if (OperatingSystem.IsWindows())
        {
            // The Global prefix puts the name in the machine-wide namespace. When isNew is false,
            // another process already holds the name and this thread is not granted ownership.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, "Global\\SolveRenClassroomCrossApp", out var isNew);

            if (!isNew)
            {
                KillExistingInstances();
                _singleInstanceMutex.Dispose();
                // The two-second pause lets the killed process's mutex be released. If it is still
                // held, the second attempt returns isNew false and Main exits.
                Thread.Sleep(2000);

                _singleInstanceMutex = new Mutex(initiallyOwned: true, "Global\\SolveRenClassroomCrossApp", out isNew);
            }

            return isNew;
        }

        // Linux / macOS: lock dosyası
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            try
            {
                var dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "SolveRen", "classroom");
                Directory.CreateDirectory(dataDir);
                var lockFile = Path.Combine(dataDir, ".instance.lock");

                if (File.Exists(lockFile))
                {
                    // Only a readable PID other than this process's own is acted on. The name
                    // check keeps an unrelated process that reused the PID from being killed.
                    if (int.TryParse(File.ReadAllText(lockFile).Trim(), out var pid) && pid != Environment.ProcessId)
                    {
                        try
                        {
                            var existing = System.Diagnostics.Process.GetProcessById(pid);
                            if (!existing.HasExited && existing.ProcessName.Contains("ClassroomCrossApp"))
                            {
                                existing.Kill();
                                existing.WaitForExit(5000);
                            }
                        }
                        catch (ArgumentException)
                        {
                            // Eski process zaten çıkmış - lock dosyasını yeniden yaz
                        }
                        catch { }
                    }
                }

                // Writing this PID claims the lock. A crash skips the ProcessExit delete and
                // leaves the file behind, which the check above handles on the next start.
                File.WriteAllText(lockFile, Environment.ProcessId.ToString());

                // Çıkarken lockfile'ı temizle
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try { File.Delete(lockFile); } catch { }
                };

                return true;
            }
            catch
            {
                // Any I/O failure still returns true, so the app starts without the lock-file
                // guard.
                return true;
            }
        }

        // Diğer platformlar: skip single-instance
        return true;
    }

    /// <summary>
    /// Aynı isimde ama farklı PID'li tüm instance'ları bul ve öldür.
    /// </summary>
    private static void KillExistingInstances()
    {
        try
        {
            var myPid = Environment.ProcessId;
            // The result includes the current process, so it is skipped by PID; every Process
            // object is disposed whether or not it was killed.
            var all = System.Diagnostics.Process.GetProcessesByName("ClassroomCrossApp");

            foreach (var p in all)
            {
                if (p.Id != myPid)
                {
                    try { p.Kill(); p.WaitForExit(5000); }
                    catch { }
                }
                p.Dispose();
            }
        }
        catch { }
    }

    /// <summary>
    /// UsePlatformDetect selects the windowing backend for the running OS, and LogToTrace routes
    /// Avalonia's own logs to System.Diagnostics.Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
