/*
 * A failure reply to a persist-variables request: the constructor sets every value once, and the
 * read-only properties expose them, with ServerTaskId also reachable through IHaveServerTaskId.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The variables of the request with the given id could not be stored; carries the error message.
/// </summary>
public class VariableSetPersistenceFailedEvent : IEvent, IHaveServerTaskId
{
    /// <summary>
    /// No argument is checked, so null values pass straight into the properties.
    /// </summary>
    public VariableSetPersistenceFailedEvent(ServerTaskId serverTaskId, SpaceId spaceId, PersistUpdatedExecutionMachineVariablesCommandId persistUpdatedExecutionMachineVariablesCommandId, string errorMessage)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        PersistUpdatedExecutionMachineVariablesCommandId = persistUpdatedExecutionMachineVariablesCommandId;
        ErrorMessage = errorMessage;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    /// <summary>
    /// The id of the request being answered; the sending execution matches it against its own
    /// request.
    /// </summary>
    public PersistUpdatedExecutionMachineVariablesCommandId PersistUpdatedExecutionMachineVariablesCommandId { get; }
    public string ErrorMessage { get; }
}
