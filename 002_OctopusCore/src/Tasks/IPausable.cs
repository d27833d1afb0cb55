/*
 * Lets a caller pause the work and ask whether it is paused.
 */
namespace Octopus.Core.Tasks
{
    public interface IPausable
    {
        void Pause();
        bool IsPaused();
    }
}
