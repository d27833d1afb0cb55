/*
 * Translates a deployment resource step condition into the execution-contract enum; Success,
 * Failure, Always and Variable pass through by name. Values outside those four throw
 * InvalidOperationException, so adding a condition to either enum needs a matching arm here.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class ExecutionStepConditionMapper
{
    public static ExecutionStepCondition Map(DeploymentStepCondition deploymentStepCondition) =>
        deploymentStepCondition switch
        {
            DeploymentStepCondition.Success => ExecutionStepCondition.Success,
            DeploymentStepCondition.Failure => ExecutionStepCondition.Failure,
            DeploymentStepCondition.Always => ExecutionStepCondition.Always,
            DeploymentStepCondition.Variable => ExecutionStepCondition.Variable,
            _ => throw new InvalidOperationException($"Unable to map {deploymentStepCondition} to ExecutionStepCondition")
        };
}
