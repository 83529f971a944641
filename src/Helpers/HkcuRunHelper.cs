/*
 * Adds, removes and checks a per-user Windows Run registry value that points at the current
 * executable. Enable stores the path in quotes, and IsEnabled strips them and compares
 * case-insensitively, so an entry left by a different install location counts as not enabled.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ClassroomCrossApp.Helpers
{
    /// <summary>
    /// Windows: HKCU\...\Run değeri; oturum açılınca program normal pencereyle başlar.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class HkcuRunHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SolveRenClassroom";

        public static void Enable()
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            Log.CalismaLogu("HKCU Run kaydı eklendi", "HkcuRunHelper.Enable");
        }

        public static void Disable()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // OpenSubKey gives null when the Run key does not exist, and then there is nothing to
            // delete.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            Log.CalismaLogu("HKCU Run kaydı silindi", "HkcuRunHelper.Disable");
        }

        public static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return key?.GetValue(ValueName) is string value
                && string.Equals(value.Trim('"'), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
