/*
 * Scoped trigger action that reports type DeployLatestReleaseToEnvironment, with a nullable
 * environment id and optional variables text.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Resources.Triggers
{
    public class DeployLatestReleaseToEnvironmentActionResource : ScopedDeploymentActionResource
    {
        public override TriggerActionType ActionType => TriggerActionType.DeployLatestReleaseToEnvironment;
        public DeploymentEnvironmentId? EnvironmentId { get; set; }
        public string? Variables { get; set; }
        /// <summary>
        /// Defaults to true, unlike the redeploy flag on the auto-deploy action, which defaults to
        /// false.
        /// </summary>
        public bool ShouldRedeployWhenReleaseIsCurrent { get; set; } = true;
    }
}
