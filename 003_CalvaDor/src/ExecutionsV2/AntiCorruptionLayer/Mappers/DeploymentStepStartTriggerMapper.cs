/*
 * Translates an execution message's step start trigger into the deployment start trigger, covering
 * StartWithPrevious and StartAfterPrevious.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class DeploymentStepStartTriggerMapper
{
    public static DeploymentStepStartTrigger Map(ExecutionStepStartTrigger executionStepStartTrigger)
    {
        // Unmatched values, such as an integer cast outside the defined members, throw
        // InvalidOperationException whose message names the value and target type.
        return executionStepStartTrigger switch
        {
            ExecutionStepStartTrigger.StartWithPrevious => DeploymentStepStartTrigger.StartWithPrevious,
            ExecutionStepStartTrigger.StartAfterPrevious => DeploymentStepStartTrigger.StartAfterPrevious,
            _ => throw new InvalidOperationException($"Unable to map {executionStepStartTrigger} to {nameof(DeploymentStepStartTrigger)}")
        };
    }
}
