/*
 * Runs a docker run command on one remote target. After rejecting null, in-process and
 * non-docker-capable targets, it gets the staged package and the target manifest from the command
 * and hands both to the target. It then records the output variables and checks the result.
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
    public class DockerRunActionHandler : ITargetActionHandler
    {
        private readonly ITargetFactory targetFactory;
        private readonly ILog log = Log.Octopus();

        public DockerRunActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            // This is the same guard used by the other docker handlers: a null or in-process
            // target throws before any target wrapper is built.
            if (deploymentTarget == null || deploymentTarget.IsInProcess)
                throw new InvalidOperationException("Docker commands can only be run on remote targets");

            var target = targetFactory.CreateTarget(deploymentTarget) as IDockerCapableTarget;

            if (target == null)
                throw new InvalidOperationException("This target type does not support running docker engine commands");

            // The package is looked up for this particular target and passed to DockerRun together
            // with that target's manifest.
            var stagedPackage = command.GetStagedPackage(deploymentTarget);

            log.Info("Performing `docker run` command on '" + deploymentTarget.Name + "'");

            var manifest = command.GetTargetManifest(deploymentTarget);

            // Run Docker
            var result = target.DockerRun(stagedPackage, manifest);

            // Output variables are stored before EnsureSuccessful. They are therefore kept even
            // when the result reports failure and that call throws.
            command.StoreOutputVariables(result.OutputVariables, deploymentTarget);

            result.EnsureSuccessful();
            
            // Store the output variables.
            command.StoreOutputVariables(result.OutputVariables, deploymentTarget);

            // IMPORTANT: store the output variables first to enable error handling
            // by the run-time.
            result.EnsureSuccessful();
        }
    }
}
