using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The machine variables of an execution changed; the core endpoint stores them in the variable
/// set of the deployment or runbook run that the execution belongs to.
/// </summary>
public class ExecutionMachineVariablesUpdatedServiceBusEvent : IEvent
{
    public ExecutionMachineVariablesUpdatedServiceBusEvent(ModellingExecutionId executionId, VariableCollection variables)
    {
        ExecutionId = executionId;
        Variables = variables;
    }

    public ModellingExecutionId ExecutionId { get; }
    public VariableCollection Variables { get; }
}
