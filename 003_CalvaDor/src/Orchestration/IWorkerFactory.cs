/*
 * Creates a worker for a given machine.
 */
using Octopus.Core.Model.Environments;
using Octopus.Worker;

namespace CalvaDor.Orchestration
{
    public interface IWorkerFactory
    {
        IWorker CreateWorker(Machine machine);
    }
}
