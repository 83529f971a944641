/*
 * Lazily creates one shared audio service the first time Instance is read, logs that choice, and
 * always returns a LinuxAudioService; later reads reuse the cached object.
 */
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Services.Audio;

namespace ClassroomCrossApp.Services
{
    public static class AudioServiceFactory
    {
        private static IAudioService? _instance;

        public static IAudioService Instance => _instance ??= Create();

        private static IAudioService Create()
        {
            Log.CalismaLogu("AudioService: LinuxAudioService (mpv/ffplay/mpg123/paplay)",
                            "AudioServiceFactory");
            return new LinuxAudioService();
        }
    }
}
