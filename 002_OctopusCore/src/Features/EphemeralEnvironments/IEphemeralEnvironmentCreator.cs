/*
 * Declares a three-value enum (RunNow, Wait, Fail) and an asynchronous method. The method takes a
 * release, project, channel and EphemeralEnvironmentLifecycle and returns an
 * EphemeralDeploymentEnvironment.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    public enum DeploymentPreconditionCheckState
    {
        RunNow,
        Wait,
        Fail
    }

    public interface IEphemeralEnvironmentCreator
    {
        public Task<EphemeralDeploymentEnvironment> GetOrCreateEphemeralEnvironment(
            Release release,
            Project project,
            Channel channel,
            EphemeralEnvironmentLifecycle lifecycle,
            CancellationToken cancellationToken);
    }
}
