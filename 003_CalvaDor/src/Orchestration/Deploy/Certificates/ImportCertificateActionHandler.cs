/*
 * Imports a certificate on one target. It builds that machine's target manifest, passes it to a
 * worker created for the machine, and requires a successful result; no output variables are
 * stored.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Deploy.Certificates
{
    public class ImportCertificateActionHandler : IWorkerActionHandler
    {
        private readonly IWorkerFactory workerFactory;
        private readonly ILog log = Log.Octopus();

        public ImportCertificateActionHandler(IWorkerFactory workerFactory)
        {
            this.workerFactory = workerFactory;
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            // Endpoints with communication style None are skipped with an info log naming the
            // endpoint type. The action completes without error for them.
            if (machine.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {machine.Name} will not be deployed to because it is a {machine.Endpoint.GetType().Name}.");
                return;
            }

            var worker = workerFactory.CreateWorker(machine);
            var manifest = command.GetTargetManifest(machine);
            worker.ImportCertificate(manifest).EnsureSuccessful();
        }
    }
}
