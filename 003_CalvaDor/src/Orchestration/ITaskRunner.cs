/*
 * Executes one server task.
 */
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration
{
    public interface ITaskRunner
    {
        void Execute(ServerTask task);
    }
}
