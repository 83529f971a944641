namespace ClassroomCrossApp.Core
{
    /// <summary>
    /// Portal adresleri; App.OnFrameworkInitializationCompleted başlangıçta atar.
    /// </summary>
    public static class Settings
    {
        public static string EndPointUrl { get; set; } = "";
        public static string SocketUrl { get; set; } = "";
    }
}
