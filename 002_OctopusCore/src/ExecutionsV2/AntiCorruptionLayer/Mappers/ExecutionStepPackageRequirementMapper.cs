/*
 * Maps a deployment step package requirement onto the execution-contract member of the same name:
 * LetOctopusDecide, BeforePackageAcquisition or AfterPackageAcquisition. Any other value throws
 * InvalidOperationException instead of defaulting to LetOctopusDecide, so the two enums have to
 * keep matching members for the conversion to succeed.
 */
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class ExecutionStepPackageRequirementMapper
{
    public static ExecutionStepPackageRequirement Map(DeploymentStepPackageRequirement deploymentStepPackageRequirement) =>
        deploymentStepPackageRequirement switch
        {
            DeploymentStepPackageRequirement.LetOctopusDecide => ExecutionStepPackageRequirement.LetOctopusDecide,
            DeploymentStepPackageRequirement.BeforePackageAcquisition => ExecutionStepPackageRequirement.BeforePackageAcquisition,
            DeploymentStepPackageRequirement.AfterPackageAcquisition => ExecutionStepPackageRequirement.AfterPackageAcquisition,
            _ => throw new InvalidOperationException($"Unable to map {deploymentStepPackageRequirement} to ExecutionStepPackageRequirement")
        };
}
