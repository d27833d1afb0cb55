/*
 * Converts an execution-contract step condition into the matching deployment resource value for
 * the four cases Success, Failure, Always and Variable. Any other value, such as an undefined
 * integer cast to the enum, throws InvalidOperationException with that value in its message.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class DeploymentStepConditionMapper
{
    public static DeploymentStepCondition Map(ExecutionStepCondition executionStepCondition)
    {
        return executionStepCondition switch
        {
            ExecutionStepCondition.Success => DeploymentStepCondition.Success,
            ExecutionStepCondition.Failure => DeploymentStepCondition.Failure,
            ExecutionStepCondition.Always => DeploymentStepCondition.Always,
            ExecutionStepCondition.Variable => DeploymentStepCondition.Variable,
            _ => throw new InvalidOperationException($"Unable to map {executionStepCondition} to DeploymentStepCondition")
        };
    }
}
