
/*
 * Declares a scheduler that starts, stops, reports whether it is running, and looks up or triggers
 * tasks by name.
 */
namespace CalvaDor.Schedules
{
    public interface IScheduler
    {
        void Start();
        void Stop();
        bool IsRunning { get; }
        IRunOnASchedule GetTask(string name);
        void TriggerTask(string name);
    }
}
