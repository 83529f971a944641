/*
 * Keeps the user's settings in one shared AppSetting instance, read by the rest of the program
 * through GlobalSettings.AppSetting, and stores it as JSON in settings.json in the app data
 * folder. LoadSettings replaces the whole instance, so code must read the property again after a
 * load instead of holding an old reference. SaveSettings writes whatever that instance holds at
 * the moment it is called.
 */
using System.Text.Json;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Core
{
    /// <summary>
    /// Kullanıcı ayarları; varsayılanlar ayarlar penceresindeki değerlerdir.
    /// </summary>
    public class AppSetting
    {
        public bool IsTopmostApp { get; set; }
        public bool NoSleepMode { get; set; }
        public bool YeniAnonsGelirseBeklemeSuresiniDikkateAlma { get; set; }
        /// <summary>
        /// The property initializers supply the defaults, and System.Text.Json keeps them for keys
        /// absent from the file, so an older settings.json without a newer key still loads with
        /// that key's default.
        /// </summary>
        public int OgrenciAdAnonsTekrarSayisi { get; set; } = 1;
        public int BilgiEkrandaBeklemeSuresi { get; set; } = 12;
        public bool AnonsIcinKioskBaglan { get; set; }
        public string? SocketUrlOnKiosk { get; set; }
        public bool AnonsPaneliOtomatikGizle { get; set; }
        public int OtomatikKapanmaSuresiDk { get; set; } = 3;
        /// <summary>
        /// Null means the choice was never made (first run on Windows).
        /// </summary>
        public bool? HkcuAutoStartEnabled { get; set; }
    }

    public static class GlobalSettings
    {
        public static AppSetting AppSetting { get; set; } = new();

        private static string SettingsPath => Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "settings.json");

        /// <summary>
        /// A missing or unreadable file keeps the defaults; the error is logged.
        /// </summary>
        public static void LoadSettings()
        {
            try
            {
                // A file containing the JSON literal null deserializes to null and falls back to
                // defaults here, while malformed JSON throws JsonException and reaches the catch.
                AppSetting = File.Exists(SettingsPath)
                    ? JsonSerializer.Deserialize<AppSetting>(File.ReadAllText(SettingsPath)) ?? new AppSetting()
                    : new AppSetting();
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz("Ayarlar okunamadı: " + ex.Message, "GlobalSettings.LoadSettings");
                AppSetting = new AppSetting();
            }
        }

        public static void SaveSettings()
        {
            Directory.CreateDirectory(AppVariable.AppFolderPath_WithoutSeparator);
            // Property names are written as declared, with no camelCase, so they match what
            // LoadSettings reads back. IO errors here are not caught and go to the caller.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(AppSetting, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
