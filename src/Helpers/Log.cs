/*
 * Appends one line per call to a daily file for each kind under Logs/Sinif in the app data folder.
 * The three public methods differ only in that kind. Each line holds the local time to the
 * millisecond, the source in brackets, the opId in brackets when it is not empty, and then the
 * message.
 */
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Helpers
{
    /// <summary>
    /// Günlük dosyalar: Logs/Sinif/{Calisma|Hata|Event}_yyyy-MM-dd.log. Yazma hatası yutulur,
    /// log yüzünden program durmaz.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new();

        public static void CalismaLogu(string message, string source, string opId = "") => Write("Calisma", message, source, opId);

        public static void HataLoguYaz(string message, string source, string opId = "") => Write("Hata", message, source, opId);

        public static void EventLogu(string message, string source, string opId = "") => Write("Event", message, source, opId);

        private static void Write(string kind, string message, string source, string opId)
        {
            try
            {
                var folder = Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "Logs", "Sinif");
                var line = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} [{source}]{(string.IsNullOrEmpty(opId) ? "" : $" [{opId}]")} {message}{Environment.NewLine}";
                // The lock serializes appends from this process's threads so that lines do not
                // interleave. It does nothing about another process writing the same file.
                lock (_lock)
                {
                    Directory.CreateDirectory(folder);
                    // The file name takes the date at the moment of writing, so a new file begins
                    // at local midnight.
                    File.AppendAllText(Path.Combine(folder, $"{kind}_{DateTime.Now:yyyy-MM-dd}.log"), line);
                }
            }
            catch { }
        }
    }
}
