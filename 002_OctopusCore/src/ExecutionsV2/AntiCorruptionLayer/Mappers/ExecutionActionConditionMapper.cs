/*
 * Turns a deployment resource action condition into the execution-contract enum, which is the
 * reverse direction of the action condition translation. It covers Success and Variable only and
 * throws InvalidOperationException for any other value.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class ExecutionActionConditionMapper
{
    public static ExecutionActionCondition Map(DeploymentActionCondition deploymentActionCondition)
    {
        return deploymentActionCondition switch
        {
            DeploymentActionCondition.Success => ExecutionActionCondition.Success,
            DeploymentActionCondition.Variable => ExecutionActionCondition.Variable,
            _ => throw new InvalidOperationException($"Unable to map {deploymentActionCondition} to ExecutionActionCondition")
        };
    }
}
