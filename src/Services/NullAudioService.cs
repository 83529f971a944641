/*
 * An audio service that does nothing: playback completes at once, and stopping is a no-op.
 */
using System.Threading.Tasks;

namespace ClassroomCrossApp.Services
{
    public class NullAudioService : IAudioService
    {
        public Task PlayFromUrlAsync(string url, int repeatCount = 1) => Task.CompletedTask;
        public void StopCurrent() { }
    }
}
