using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Resources.Triggers
{
    /// <summary>
    /// Deploys the latest release found in the source environments to the destination environment.
    /// </summary>
    public class DeployLatestReleaseActionResource : ScopedDeploymentActionResource
    {
        public override TriggerActionType ActionType => TriggerActionType.DeployLatestRelease;
        public ReferenceCollection<DeploymentEnvironmentId> SourceEnvironmentIds { get; set; } = new();
        public DeploymentEnvironmentId DestinationEnvironmentId { get; set; } = default!;
        public bool ShouldRedeployWhenReleaseIsCurrent { get; set; } = true;
        public string? Variables { get; set; }
    }
}
