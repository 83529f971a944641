using System.Runtime.CompilerServices;

namespace ClassroomCrossApp.Models
{
    /// <summary>
    /// Pending is zero, so it is the default value; reordering members renumbers them.
    /// </summary>
    public enum AnonsDurumu
    {
        Pending,
        Processing,
        Displayed,
        Failed
    }

    /// <summary>
    /// Connected is zero, so an unset value reads as Connected, not Disconnected.
    /// </summary>
    public enum ConnectionStatusType
    {
        Connected,
        Reconnecting,
        Disconnected,
        Connecting
    }
}
