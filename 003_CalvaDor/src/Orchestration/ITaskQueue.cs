/*
 * Controls a task queue through Start and Stop.
 */
namespace CalvaDor.Orchestration
{
    public interface ITaskQueue
    {
        void Start();

        void Stop();
    }
}
