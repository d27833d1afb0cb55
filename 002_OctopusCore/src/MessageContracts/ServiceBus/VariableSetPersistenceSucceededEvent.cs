/*
 * Publishes, as an event, that the variables asked for by one persist command were stored. Through
 * IHaveServerTaskId it exposes its server task.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The variables of the request with the given id were stored.
/// </summary>
public class VariableSetPersistenceSucceededEvent : IEvent, IHaveServerTaskId
{
    public VariableSetPersistenceSucceededEvent(ServerTaskId serverTaskId, SpaceId spaceId, PersistUpdatedExecutionMachineVariablesCommandId persistUpdatedExecutionMachineVariablesCommandId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        PersistUpdatedExecutionMachineVariablesCommandId = persistUpdatedExecutionMachineVariablesCommandId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    /// <summary>
    /// The persist command's id, which lets the sender pair this event with its request.
    /// </summary>
    public PersistUpdatedExecutionMachineVariablesCommandId PersistUpdatedExecutionMachineVariablesCommandId { get; }
}
