/*
 * Runs a Docker network command on a remote target through a Docker-capable worker. It then stores
 * the command's output variables against that machine before checking for success.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Deploy.Docker
{
    public class DockerNetworkActionHandler : IWorkerActionHandler
    {
        private readonly IWorkerFactory workerFactory;
        private readonly ILog log = Log.Octopus();

        public DockerNetworkActionHandler(IWorkerFactory workerFactory)
        {
            this.workerFactory = workerFactory;
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            // Null and in-process machines are rejected first, then any worker that is not an
            // IDockerWorker; both cases throw InvalidOperationException.
            if (machine == null || machine.IsInProcess) throw new InvalidOperationException("Docker commands can only be run on remote targets");
            var worker = workerFactory.CreateWorker(machine) as IDockerWorker;
            if (worker == null) throw new InvalidOperationException("This target type does not support running docker engine commands");

            log.Info($"Performing `docker network` command on '{machine.Name}'");

            var targetManifest = command.GetTargetManifest(machine);
            var result = worker.DockerNetwork(targetManifest);
            command.StoreOutputVariables(result.OutputVariables, machine);
            result.EnsureSuccessful();
        }

    }
}
