using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;
using Octopus.Variables;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Asks the core endpoint to store the variables of the server task's execution after its
/// deployment targets changed. The answer is a variable set persistence succeeded or failed event
/// that carries the same id.
/// </summary>
public class PersistUpdatedExecutionMachineVariablesCommand : ICommand
{
    public PersistUpdatedExecutionMachineVariablesCommand(PersistUpdatedExecutionMachineVariablesCommandId id, SpaceId spaceId, ServerTaskId serverTaskId, VariableCollection variables)
    {
        Id = id;
        SpaceId = spaceId;
        ServerTaskId = serverTaskId;
        Variables = variables;
    }

    public PersistUpdatedExecutionMachineVariablesCommandId Id { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ServerTaskId { get; }
    public VariableCollection Variables { get; }
}
