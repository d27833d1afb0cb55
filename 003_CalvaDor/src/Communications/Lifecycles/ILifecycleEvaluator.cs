/*
 * Declares two asynchronous evaluations of automatic deployments: one takes a deployment id, and
 * the other takes a release id and a user id. Both also take the space, a Serilog logger supplied
 * by the caller, and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace CalvaDor.Communications.Lifecycles
{
    public interface ILifecycleEvaluator
    {
        Task EvaluateAutoDeploymentsOnDeploymentSucceeded(
            SpaceId spaceId,
            DeploymentId deploymentId,
            ILogger logger,
            CancellationToken cancellationToken);

        Task EvaluateAutoDeploymentsOnReleaseCreated(
            SpaceId spaceId,
            ReleaseId releaseId,
            UserId userId,
            ILogger logger,
            CancellationToken cancellationToken);
    }
}
