/*
 * Holds process-wide state in static properties: the logged-in client, the application folder, two
 * flags, and a version string that is resolved once and then cached.
 */
using System;
using System.IO;
using System.Reflection;
using ClassroomCrossApp.Models;

namespace ClassroomCrossApp.Static
{
    public static class AppVariable
    {
        public static LoginClient Client { get; set; }
        /// <summary>
        /// Trailing separators are trimmed, so callers add their own when they build paths under
        /// this folder.
        /// </summary>
        public static string AppFolderPath_WithoutSeparator { get; set; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        public static string AppVersion
        {
            get
            {
                // version.txt → BaseDirectory. Güncelleme paketi: düz publish yapısı; eski kurulum: AppFolderPath_WithoutSeparator.
                if (_cachedVersion != null) return _cachedVersion;
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                string path = Path.Combine(appDir, "version.txt");
                if (File.Exists(path))
                {
                    string v = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        _cachedVersion = v;
                        return _cachedVersion;
                    }
                }
                // The fallback is read only when AppFolderPath_WithoutSeparator has been set to a
                // folder other than the base directory; otherwise the same file would be read
                // twice.
                string fallback = Path.Combine(AppFolderPath_WithoutSeparator, "version.txt");
                if (fallback != path && File.Exists(fallback))
                {
                    string v2 = File.ReadAllText(fallback).Trim();
                    if (!string.IsNullOrWhiteSpace(v2))
                    {
                        _cachedVersion = v2;
                        return _cachedVersion;
                    }
                }
                _cachedVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
                return _cachedVersion;
            }
        }
        /// <summary>
        /// Null means the version has not been resolved yet; any non-null value ends every later
        /// lookup.
        /// </summary>
        private static string _cachedVersion;

        public static bool ThereIsMistake { get; set; } = false;

        public static bool StartHiddenFromScheduler { get; set; } = false;
    }
}
