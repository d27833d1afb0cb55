/*
 * Picks a worker for a machine by testing its endpoint against each supported endpoint type in
 * turn and delegating to that type's factory. The Tentacle and SSH factories also receive the
 * machine. The offline drop and both Azure factories receive only the endpoint. An endpoint
 * matching none of the five types raises NotImplementedException naming its communication style.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Worker;
using Octopus.Worker.Azure;
using Octopus.Worker.OfflineDrop;
using Octopus.Worker.Ssh;
using Octopus.Worker.Tentacles;

namespace CalvaDor.Orchestration
{
    public class WorkerFactory : IWorkerFactory
    {
        readonly TentacleWorkerFactory tentacleWorkerFactory;
        readonly SshWorkerFactory sshWorkerFactory;
        readonly OfflineDropWorkerFactory offlineDropWorkerFactory;
        readonly AzureWebAppWorkerFactory azureWebAppWorkerFactory;
        readonly AzureCloudServiceWorkerFactory azureCloudServiceWorkerFactory;

        public WorkerFactory(
            TentacleWorkerFactory tentacleWorkerFactory, 
            SshWorkerFactory sshWorkerFactory, 
            OfflineDropWorkerFactory offlineDropWorkerFactory,
            AzureWebAppWorkerFactory azureWebAppWorkerFactory,
            AzureCloudServiceWorkerFactory azureCloudServiceWorkerFactory)
        {
            this.tentacleWorkerFactory = tentacleWorkerFactory;
            this.sshWorkerFactory = sshWorkerFactory;
            this.offlineDropWorkerFactory = offlineDropWorkerFactory;
            this.azureWebAppWorkerFactory = azureWebAppWorkerFactory;
            this.azureCloudServiceWorkerFactory = azureCloudServiceWorkerFactory;
        }
        
        public IWorker CreateWorker(Machine machine)
        {
            // The first successful cast wins. Reordering these checks only matters if an endpoint
            // type derives from more than one of them.
            var tentacle = machine.Endpoint as TentacleEndpoint;
            if (tentacle != null) return tentacleWorkerFactory.CreateWorker(tentacle, machine);

            var offline = machine.Endpoint as OfflineDropEndpoint;
            if (offline != null) return offlineDropWorkerFactory.CreateWorker(offline);

            var ssh = machine.Endpoint as SshEndpoint;
            if (ssh != null) return sshWorkerFactory.CreateWorker(ssh, machine);

            var azureWebApp = machine.Endpoint as AzureWebAppEndpoint;
            if (azureWebApp != null) return azureWebAppWorkerFactory.CreateWorker(azureWebApp);

            var azureCloudService = machine.Endpoint as AzureCloudServiceEndpoint;
            if (azureCloudService != null) return azureCloudServiceWorkerFactory.CreateWorker(azureCloudService);

            // Reached only after all five casts fail, so adding an endpoint type means adding a
            // branch above this line.
            throw new NotImplementedException($"The endpoint type {machine.Endpoint.CommunicationStyle} is not currently supported.");
        }
    }
}
