/*
 * One-way pause flag: after Pause, IsPaused returns true, and nothing here clears it.
 */
namespace Octopus.Core.Tasks
{
    public class OctoPause : IPausable
    {
        private bool isPaused;

        public void Pause()
        {
            isPaused = true;
        }

        public bool IsPaused()
        {
            return isPaused;
        }
    }
}
