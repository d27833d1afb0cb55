/*
 * Runs a docker stop command on one remote target. It rejects null, in-process and
 * non-docker-capable targets, then passes the command's manifest for that target to the
 * docker-capable wrapper. The output variables are saved before the result is checked for failure.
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
    public class DockerStopActionHandler : ITargetActionHandler
    {
        private readonly ITargetFactory targetFactory;
        private readonly ILog log = Log.Octopus();

        public DockerStopActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            // A null or in-process target throws InvalidOperationException here, before the target
            // factory is used.
            if (deploymentTarget == null || deploymentTarget.IsInProcess)
                throw new InvalidOperationException("Docker commands can only be run on remote targets");

            // Target types that do not implement IDockerCapableTarget give null from this cast,
            // and the following check raises InvalidOperationException for them.
            var target = targetFactory.CreateTarget(deploymentTarget) as IDockerCapableTarget;

            if (target == null)
                throw new InvalidOperationException("This target type does not support running docker engine commands");

            log.Info("Performing `docker stop` command on '" + deploymentTarget.Name + "'");

            var manifest = command.GetTargetManifest(deploymentTarget);

            // Run Docker
            var result = target.DockerStop(manifest);

            command.StoreOutputVariables(result.OutputVariables, deploymentTarget);

            // IMPORTANT: store the output variables first to enable error handling
            // by the run-time.
            result.EnsureSuccessful();
        }
    }
}
