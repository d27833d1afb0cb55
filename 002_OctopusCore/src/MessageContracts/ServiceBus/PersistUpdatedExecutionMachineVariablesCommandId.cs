using Octopus.TinyTypes;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Identifies one request to persist an execution's machine variables, so that the execution
/// that sent it can match the persistence events to its own request.
/// </summary>
public class PersistUpdatedExecutionMachineVariablesCommandId : GuidTinyType
{
    /// <summary>
    /// A new request gets a fresh id.
    /// </summary>
    public PersistUpdatedExecutionMachineVariablesCommandId() : this(Guid.NewGuid())
    {
    }

    public PersistUpdatedExecutionMachineVariablesCommandId(Guid value) : base(value)
    {
    }
}
