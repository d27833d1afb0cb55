/*
 * Translates an execution message's step condition into the deployment step condition, one-to-one
 * for Always, Failure, Success and Variable.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class DeploymentStepConditionMapper
{
    public static DeploymentStepCondition Map(ExecutionStepCondition executionStepCondition)
    {
        // Any other value throws InvalidOperationException, so a new message enum member needs an
        // arm here before such a message can be mapped.
        return executionStepCondition switch
        {
            ExecutionStepCondition.Always => DeploymentStepCondition.Always,
            ExecutionStepCondition.Failure => DeploymentStepCondition.Failure,
            ExecutionStepCondition.Success => DeploymentStepCondition.Success,
            ExecutionStepCondition.Variable => DeploymentStepCondition.Variable,
            _ => throw new InvalidOperationException($"Unable to map {executionStepCondition} to {nameof(DeploymentStepCondition)}")
        };
    }
}
