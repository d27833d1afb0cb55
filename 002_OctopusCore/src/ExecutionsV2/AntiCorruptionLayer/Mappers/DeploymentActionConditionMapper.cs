/*
 * Translates an execution-contract action condition into the deployment resource enum, one value
 * to one value. Only Success and Variable are handled, and any other value throws
 * InvalidOperationException with the input in the message.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class DeploymentActionConditionMapper
{
    public static DeploymentActionCondition Map(ExecutionActionCondition executionActionCondition)
    {
        return executionActionCondition switch
        {
            ExecutionActionCondition.Success => DeploymentActionCondition.Success,
            ExecutionActionCondition.Variable => DeploymentActionCondition.Variable,
            _ => throw new InvalidOperationException($"Unable to map {executionActionCondition} to DeploymentActionCondition")
        };
    }
}
