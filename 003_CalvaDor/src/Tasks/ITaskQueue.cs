/*
 * Declares a queue controlled by two calls, one to start and one to stop.
 */
namespace CalvaDor.Tasks
{
    public interface ITaskQueue
    {
        void Start();
        void Stop();
    }
}
