/*
 * Runs a Docker stop command on a remote target through a Docker-capable worker. Its output
 * variables are stored against that machine before the result must succeed.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Deploy.Docker
{
    public class DockerStopActionHandler : IWorkerActionHandler
    {
        private readonly IWorkerFactory workerFactory;
        private readonly ILog log = Log.Octopus();

        public DockerStopActionHandler(IWorkerFactory workerFactory)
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
            
            log.Info($"Performing `docker stop` command on '{machine.Name}'");

            var targetManifest = command.GetTargetManifest(machine);
            var result = worker.DockerStop(targetManifest);
            // Outputs are stored before EnsureSuccessful, so they are kept whatever that check
            // then does.
            command.StoreOutputVariables(result.OutputVariables, machine);
            result.EnsureSuccessful();
        }

    }
}
