/*
 * Declares a task that can be set off on demand through a parameterless Trigger call.
 */
namespace CalvaDor.Schedules
{
    public interface IScheduledTask
    {
        void Trigger();
    }
}
