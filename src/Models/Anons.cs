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

namespace ClassroomCrossApp.Models
{
    using System.ComponentModel;

    /// <summary>
    /// Portal ya da kiosk anonsu. Durum starts as Displayed, so an entry that the code never marks
    /// Pending (an old history entry) is not voiced. AnnouncementDate is changed on the UI thread
    /// and may be bound; Durum and ForverdedDate also change off it, so they raise PropertyChanged
    /// but must not be bound.
    /// </summary>
    public class ReceivedAnnouncement : INotifyPropertyChanged
    {
        private DateTime? _forverdedDate;
        private DateTime? _announcementDate;
        private AnonsDurumu _durum = AnonsDurumu.Displayed;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Id { get; set; }
        public Guid GuidId { get; set; }
        public string StudentFullName { get; set; } = "";
        public DateTime? ProcessDate { get; set; }
        public string Source { get; set; } = "";
        public string SoundUrl { get; set; } = "";

        public DateTime? ForverdedDate { get => _forverdedDate; set => SetField(ref _forverdedDate, value); }
        public DateTime? AnnouncementDate { get => _announcementDate; set => SetField(ref _announcementDate, value); }
        public AnonsDurumu Durum { get => _durum; set => SetField(ref _durum, value); }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
