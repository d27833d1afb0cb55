/*
 * Scoped trigger action that reports type DeployNewRelease and carries an optional target
 * environment, an optional Git reference and optional variables text, all of which are null unless
 * assigned.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.Triggers
{
    public class DeployNewReleaseActionResource : ScopedDeploymentActionResource
    {
        public override TriggerActionType ActionType => TriggerActionType.DeployNewRelease;
        public DeploymentEnvironmentId? EnvironmentId { get; set; }
        public GitReferenceResource? VersionControlReference { get; set; }
        public string? Variables { get; set; }
    }
}
