/*
 * Reads and writes key=value lines under [section] headers in settings.ini, with no caching: each
 * call reads the whole file again. Read and Write take the same lock, so within this process
 * Write's read-modify-write cannot interleave with another call.
 */
using ClassroomCrossApp.Static;

namespace ClassroomCrossApp.Helpers
{
    /// <summary>
    /// Veri klasöründeki settings.ini'de [bölüm] altındaki anahtar=değer satırlarını okur ve yazar.
    /// </summary>
    public static class IniFile
    {
        private static readonly object _lock = new();

        private static string IniPath => Path.Combine(AppVariable.AppFolderPath_WithoutSeparator, "settings.ini");

        /// <summary>
        /// A missing file, section or key gives "".
        /// </summary>
        public static string Read(string section, string key)
        {
            lock (_lock)
            {
                if (!File.Exists(IniPath)) return "";
                string current = "";
                foreach (var raw in File.ReadAllLines(IniPath))
                {
                    var line = raw.Trim();
                    // Every header changes current, so a key matches only between its own header
                    // and the next. Lines before the first header belong to section "". A match
                    // needs key= with no space before the equals sign, and the value is everything
                    // after it on the trimmed line.
                    if (line.StartsWith('[') && line.EndsWith(']'))
                        current = line[1..^1];
                    else if (current == section && line.StartsWith(key + "="))
                        return line[(key.Length + 1)..];
                }
                return "";
            }
        }

        public static void Write(string section, string key, string value)
        {
            lock (_lock)
            {
                var lines = File.Exists(IniPath) ? File.ReadAllLines(IniPath).ToList() : new List<string>();
                int sectionIdx = lines.FindIndex(l => l.Trim() == $"[{section}]");
                if (sectionIdx < 0)
                {
                    lines.Add($"[{section}]");
                    lines.Add($"{key}={value}");
                }
                else
                {
                    int i = sectionIdx + 1;
                    // Searches only up to the next section header.
                    for (; i < lines.Count && !lines[i].Trim().StartsWith('['); i++)
                    {
                        if (lines[i].Trim().StartsWith(key + "="))
                        {
                            lines[i] = $"{key}={value}";
                            break;
                        }
                    }
                    // The loop ends on a replaced key (break leaves i there) or on the next header
                    // or end of file, and in those last two cases the line is inserted at that
                    // point. Example: with [A] x=1 [B], Write("A","y","2") stops at [B] and
                    // inserts y=2 before it.
                    if (i >= lines.Count || lines[i].Trim().StartsWith('['))
                        lines.Insert(i, $"{key}={value}");
                }
                Directory.CreateDirectory(AppVariable.AppFolderPath_WithoutSeparator);
                File.WriteAllLines(IniPath, lines);
            }
        }
    }
}
