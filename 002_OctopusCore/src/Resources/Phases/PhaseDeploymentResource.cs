/*
 * Pairs a server task resource with a deployment resource in one object with settable properties.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Resources.Phases
{
    public class PhaseDeploymentResource
    {
        public TaskResource Task { get; set; }
        public DeploymentResource Deployment { get; set; }
    }
}
