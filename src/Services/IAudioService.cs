/*
 * Contract for playing audio fetched from a URL, repeated a given number of times, and stopping
 * it.
 */
using System.Threading.Tasks;

namespace ClassroomCrossApp.Services
{
    public interface IAudioService
    {
        Task PlayFromUrlAsync(string url, int repeatCount = 1);
        void StopCurrent();
    }
}
