/*
 * Deploys a staged package to one machine through a worker created for that machine. It then
 * stores the output variables and plans retention for that machine, and only after that is the
 * result checked. Machines whose endpoint has no communication style are logged and skipped.
 */
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.Deploy.Package
{
    public class PackageActionHandler : IWorkerActionHandler
    {
        readonly IWorkerFactory workerFactory;
        readonly ILog log = global::Octopus.Shared.Diagnostics.Log.Octopus();

        public PackageActionHandler(IWorkerFactory workerFactory)
        {
            this.workerFactory = workerFactory;
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            // With CommunicationStyle.None the method returns after logging. It creates no worker,
            // stores no output variables and plans no retention.
            if (machine.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {machine.Name} will not be deployed to because it is a {machine.Endpoint.GetType().Name}.");
                return;
            }

            var stagedPackage = command.GetStagedPackage(machine);
            log.Info($"Deploying package '{stagedPackage.FullPathOnRemoteMachine}' to machine '{machine.Endpoint}'");
            var worker = workerFactory.CreateWorker(machine);

            var targetManifest = command.GetTargetManifest(machine);

            var result = worker.DeployPackage(stagedPackage, targetManifest);

            command.StoreOutputVariables(result.OutputVariables, machine);
            command.PlanRetentionPolicy(machine);

            result.EnsureSuccessful();
        }
    }
}
