/*
 * Names the cache folder for downloaded announcement sounds under the app data folder and deletes
 * files in it by last write time. Any IO failure ends the whole cleanup at that file and is only
 * logged.
 */
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Helpers
{
    /// <summary>
    /// İndirilen geçici dosyaların (anons sesleri) klasörü.
    /// </summary>
    public static class FileCache
    {
        public static string CacheFolder => Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "Cache");

        public static void CleanupOldFiles(int days)
        {
            try
            {
                if (!Directory.Exists(CacheFolder)) return;
                // With days = 0 the limit is the current moment, so every existing file is older
                // and gets deleted.
                var limit = DateTime.Now.AddDays(-days);
                foreach (var file in Directory.GetFiles(CacheFolder))
                {
                    if (File.GetLastWriteTime(file) < limit)
                        File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Log.HataLoguYaz("Cache temizlenemedi: " + ex.Message, "FileCache.CleanupOldFiles");
            }
        }
    }
}
