/*
 * Result codes for a time synchronization check; Ok, the first member, is the enum's default
 * value.
 */
namespace ClassroomCrossApp.Services
{
    public enum TimeSyncStatus
    {
        Ok,
        ClockSkew,
        TzMismatch,
        NoSource,
        Error,
    }
}
