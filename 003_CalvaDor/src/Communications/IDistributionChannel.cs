/*
 * Declares a channel with Start and Stop methods, on which deployment targets can be configured
 * and from which they can be removed.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace CalvaDor.Communications
{
    public interface IDistributionChannel
    {
        void Start();
        void Stop();
        void ConfigureMachine(DeploymentTarget deploymentTarget);
        void RemoveMachine(DeploymentTarget deploymentTarget);
    }
}
