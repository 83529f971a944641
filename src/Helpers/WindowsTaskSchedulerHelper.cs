/*
 * Manages one Windows scheduled task through the schtasks command line. GetStatusAsync queries it
 * without elevation and inspects its XML. InstallAsync and UninstallAsync run schtasks elevated,
 * so they learn only the exit code. Install writes the definition from BuildTaskXml to a temp
 * file, passes that file to /Create and then deletes it. The public methods return a status or a
 * (Success, Message) tuple rather than throwing, and they log unexpected errors.
 */
using System.Diagnostics;
using System.Security;

namespace ClassroomCrossApp.Helpers
{
    /// <summary>
    /// Windows Görev Zamanlayıcı: oturum açılınca programı yönetici yetkisiyle gizli başlatan
    /// (--from-scheduler) ve kapanırsa 1 dakika içinde yeniden başlatan görev. schtasks ile yönetilir.
    /// </summary>
    public static class WindowsTaskSchedulerHelper
    {
        /// <summary>
        /// Unknown means the query itself failed, for example because schtasks could not be
        /// started. NotInstalled is kept for a query that ran but returned an error.
        /// </summary>
        public enum InstallStatus
        {
            Unknown,
            Installed,
            InstalledButDisabled,
            NotInstalled
        }

        private const string TaskName = "SolveRenClassroomCrossApp";

        public static async Task<InstallStatus> GetStatusAsync()
        {
            try
            {
                var (exitCode, output) = await RunSchtasksAsync($"/Query /TN \"{TaskName}\" /XML", elevated: false);
                // Any non-zero exit from /Query is read as no task, whatever the cause.
                if (exitCode != 0) return InstallStatus.NotInstalled;
                // The task XML has one <Enabled> in its Settings block; false means disabled.
                return output.Contains("<Enabled>false</Enabled>", StringComparison.OrdinalIgnoreCase)
                    ? InstallStatus.InstalledButDisabled
                    : InstallStatus.Installed;
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz("Görev durumu okunamadı: " + ex.Message, "WindowsTaskSchedulerHelper.GetStatusAsync");
                return InstallStatus.Unknown;
            }
        }

        public static async Task<(bool Success, string Message)> InstallAsync()
        {
            var xmlPath = Path.Combine(Path.GetTempPath(), TaskName + ".xml");
            try
            {
                // schtasks reads the XML as UTF-16, which File.WriteAllText gives with Encoding.Unicode.
                File.WriteAllText(xmlPath, BuildTaskXml(), System.Text.Encoding.Unicode);
                // /F overwrites an existing task of the same name, so installing again replaces
                // the definition, including the executable path.
                var (exitCode, _) = await RunSchtasksAsync($"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F", elevated: true);
                Log.CalismaLogu($"Görev kurulumu exitCode={exitCode}", "WindowsTaskSchedulerHelper.InstallAsync");
                return exitCode == 0
                    ? (true, "Otomatik başlatma etkinleştirildi.")
                    : (false, $"Görev oluşturulamadı (kod {exitCode}).");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process.Start with the runas verb throws Win32Exception when the user declines
                // the UAC prompt, so that case is reported as cancelled. Other failures to start
                // the process end up here too.
                return (false, "İşlem iptal edildi.");
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz("Görev kurulamadı: " + ex.Message, "WindowsTaskSchedulerHelper.InstallAsync");
                return (false, "Görev oluşturulamadı: " + ex.Message);
            }
            finally
            {
                // Errors while deleting the temp file are swallowed so they cannot replace the
                // result being returned.
                try { File.Delete(xmlPath); } catch { }
            }
        }

        public static async Task<(bool Success, string Message)> UninstallAsync()
        {
            try
            {
                // /F suppresses the confirmation prompt, which the hidden window could not answer.
                var (exitCode, _) = await RunSchtasksAsync($"/Delete /TN \"{TaskName}\" /F", elevated: true);
                Log.CalismaLogu($"Görev kaldırma exitCode={exitCode}", "WindowsTaskSchedulerHelper.UninstallAsync");
                return exitCode == 0
                    ? (true, "Otomatik başlatma kaldırıldı.")
                    : (false, $"Görev kaldırılamadı (kod {exitCode}).");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return (false, "İşlem iptal edildi.");
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz("Görev kaldırılamadı: " + ex.Message, "WindowsTaskSchedulerHelper.UninstallAsync");
                return (false, "Görev kaldırılamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Elevated runs go through the shell with the runas verb (UAC prompt), which cannot
        /// redirect output, so only the exit code comes back from them.
        /// </summary>
        private static async Task<(int ExitCode, string Output)> RunSchtasksAsync(string arguments, bool elevated)
        {
            var psi = new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = elevated,
                Verb = elevated ? "runas" : "",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                RedirectStandardOutput = !elevated
            };
            // Process.Start can return null when it does not start a new process. That case
            // becomes an exception, which the callers' catch logs.
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("schtasks başlatılamadı");
            // The output is read to the end before waiting for exit, because waiting first could
            // stall once schtasks fills the pipe buffer with a long XML.
            var output = elevated ? "" : await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return (proc.ExitCode, output);
        }

        /// <summary>
        /// Logon trigger repeated every minute with IgnoreNew: a running instance is left alone and a
        /// stopped one is started again within a minute. No time limit, no battery conditions.
        /// </summary>
        private static string BuildTaskXml()
        {
            var exe = SecurityElement.Escape(Environment.ProcessPath ?? "");
            var user = SecurityElement.Escape($"{Environment.UserDomainName}\\{Environment.UserName}");
            // The UTF-16 declaration matches the Encoding.Unicode write in InstallAsync.
            // InteractiveToken runs the program in this user's desktop session, and
            // HighestAvailable runs it with admin rights when the user has them. RestartOnFailure
            // retries every minute up to 999 times, in addition to the repeating logon trigger.
            return $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Description>SolveRen Sınıf Anons</Description></RegistrationInfo>
  <Triggers>
    <LogonTrigger>
      <Enabled>true</Enabled>
      <UserId>{user}</UserId>
      <Repetition><Interval>PT1M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>
    </LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id="Author">
      <UserId>{user}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>"{exe}"</Command>
      <Arguments>--from-scheduler</Arguments>
    </Exec>
  </Actions>
</Task>
""";
        }
    }
}
