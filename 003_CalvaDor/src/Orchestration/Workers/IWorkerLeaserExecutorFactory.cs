/*
 * Factory contract that hands out IWorkerLeaserExecutor instances through a parameterless Create.
 */
namespace CalvaDor.Orchestration.Workers
{
    public interface IWorkerLeaserExecutorFactory
    {
        IWorkerLeaserExecutor Create();
    }
}
