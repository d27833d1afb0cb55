using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The parent deployment's settings that its child deployment takes over: environment, tenant,
/// package and discovery options, debug mode, the machines to deploy to or exclude, guided failure
/// and the user who deployed.
/// </summary>
public record DeploymentPropagatedParametersDto(
    DeploymentEnvironmentId EnvironmentId,
    TenantId? TenantId,
    bool ForcePackageDownload,
    bool ForcePackageRedeployment,
    bool FailTargetDiscovery,
    DebugModeValue DebugMode,
    ReadOnlyReferenceCollection SpecificMachineIds,
    ReadOnlyReferenceCollection ExcludedMachineIds,
    bool UseGuidedFailure,
    string DeployedById);
