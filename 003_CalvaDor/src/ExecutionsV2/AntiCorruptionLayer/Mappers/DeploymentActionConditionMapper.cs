/*
 * Translates an execution message's action condition into the deployment action condition,
 * handling only Success and Failure.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class DeploymentActionConditionMapper
{
    public static DeploymentActionCondition Map(ExecutionActionCondition executionActionCondition)
    {
        // Any other value, including an integer cast to the enum, throws InvalidOperationException
        // naming the value instead of passing through unmapped.
        return executionActionCondition switch
        {
            ExecutionActionCondition.Success => DeploymentActionCondition.Success,
            ExecutionActionCondition.Failure => DeploymentActionCondition.Failure,
            _ => throw new InvalidOperationException($"Unable to map {executionActionCondition} to {nameof(DeploymentActionCondition)}")
        };
    }
}
