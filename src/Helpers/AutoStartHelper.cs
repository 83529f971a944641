namespace ClassroomCrossApp.Helpers
{
    /// <summary>
    /// Linux: ~/.config/autostart girdisi (--from-scheduler ile gizli başlar) ve masaüstü kısayolu.
    /// </summary>
    public static class AutoStartHelper
    {
        private const string EntryName = "ClassroomCrossApp.desktop";

        /// <summary>
        /// The program and the arguments that start this build again: the apphost alone, or
        /// "dotnet ClassroomCrossApp.dll" when it runs through the dotnet host.
        /// </summary>
        public static (string FileName, string[] Arguments) StartCommand()
        {
            var exe = Environment.ProcessPath ?? "ClassroomCrossApp";
            return Path.GetFileNameWithoutExtension(exe) == "dotnet"
                ? (exe, new[] { typeof(AutoStartHelper).Assembly.Location })
                : (exe, Array.Empty<string>());
        }

        public static void EnsureAutoStart()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "autostart");
            WriteEntry(Path.Combine(dir, EntryName), "--from-scheduler");
        }

        public static void EnsureDesktopShortcut()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
            WriteEntry(Path.Combine(dir, EntryName), "");
        }

        /// <summary>
        /// Rewrites the file only when its content changed, so a moved program is picked up.
        /// </summary>
        private static void WriteEntry(string path, string extraArgument)
        {
            var (fileName, arguments) = StartCommand();
            var exec = string.Join(" ", new[] { fileName }.Concat(arguments).Select(a => $"\"{a}\""));
            if (extraArgument.Length > 0) exec += " " + extraArgument;
            var content = "[Desktop Entry]\nType=Application\nName=SolveRen Anons\n" +
                          $"Exec={exec}\nTerminal=false\nX-GNOME-Autostart-enabled=true\n";
            if (File.Exists(path) && File.ReadAllText(path) == content) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            Log.CalismaLogu("Kısayol yazıldı: " + path, "AutoStartHelper");
        }
    }
}
