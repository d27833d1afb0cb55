/*
 * Immutable record that pairs a deployment's id and release version with the status of its server
 * task.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts
{
    public record DeploymentTaskDetails(
        DeploymentId DeploymentId,
        string ReleaseVersion,
        TaskStatus TaskStatus
    );
}
