/*
 * Creates IFileNamer instances, either a default one or one tied to a given machine and script
 * ticket.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers
{
    public interface IFileNamerFactory
    {
        IFileNamer CreateDefaultFileNamer();

        IFileNamer CreateForMachine(ExecutionsMachine machine, ScriptTicket scriptTicket);
    }
}
