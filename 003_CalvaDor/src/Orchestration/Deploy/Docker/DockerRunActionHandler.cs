/*
 * Runs a Docker container on a remote target. After the same target and worker checks as the other
 * Docker handlers, it passes the machine's staged package and target manifest to the Docker
 * worker. It then stores the output variables per machine and requires success.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Deploy.Docker
{
    public class DockerRunActionHandler : IWorkerActionHandler
    {
        private readonly IWorkerFactory workerFactory;
        private readonly ILog log = Log.Octopus();

        public DockerRunActionHandler(IWorkerFactory workerFactory)
        {
            this.workerFactory = workerFactory;
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            if (machine == null || machine.IsInProcess) throw new InvalidOperationException("Docker commands can only be run on remote targets");
            var worker = workerFactory.CreateWorker(machine) as IDockerWorker;
            if (worker == null) throw new InvalidOperationException("This target type does not support running docker engine commands");
            
            // The staged package reference is looked up for this machine, so each target gets the
            // package staged for it.
            var packageReference = command.GetStagedPackage(machine);
            log.Info($"Performing `docker run` command on '{machine.Name}'");

            var targetManifest = command.GetTargetManifest(machine);
            
            var result = worker.DockerRun(packageReference, targetManifest);
            command.StoreOutputVariables(result.OutputVariables, machine);
            result.EnsureSuccessful();

            command.StoreOutputVariables(result.OutputVariables, machine);
            result.EnsureSuccessful();
        }

    }
}
