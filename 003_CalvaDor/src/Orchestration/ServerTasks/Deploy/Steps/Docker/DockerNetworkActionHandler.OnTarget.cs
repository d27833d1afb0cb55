/*
 * Runs a docker network command on one remote target. The target is checked and cast to a
 * docker-capable wrapper, and the command's manifest for that target is passed to it. Its output
 * variables are stored, and only then is the result checked for failure.
 */
using System;
using Octopus.Core.Extensions.Diagnostics;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Foundation;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerNetworkActionHandler : ITargetActionHandler
    {
        private readonly ITargetFactory targetFactory;
        private readonly ILog log = Log.Octopus();

        public DockerNetworkActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            // A null or in-process target is rejected with InvalidOperationException before the
            // factory is called.
            if (deploymentTarget == null || deploymentTarget.IsInProcess)
                throw new InvalidOperationException("Docker commands can only be run on remote targets");

            // The as cast yields null for target types without docker support, and the next check
            // turns that null into an InvalidOperationException.
            var target = targetFactory.CreateTarget(deploymentTarget) as IDockerCapableTarget;

            if (target == null)
                throw new InvalidOperationException("This target type does not support running docker engine commands");

            log.Info("Performing `docker network` command on '" + deploymentTarget.Name + "'");

            var manifest = command.GetTargetManifest(deploymentTarget);

            // Run Docker
            var result = target.DockerNetwork(manifest);

            command.StoreOutputVariables(result.OutputVariables, deploymentTarget);

            result.EnsureSuccessful();
        }
    }
}
