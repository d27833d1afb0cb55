/*
 * Builds a deployment request from a stored package's id, version and size plus the caller's
 * variables, and sends it to a Tentacle through the job service. It then blocks while the poller
 * follows the returned job ticket, and turns a failed job into an ActivityFailedException.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using CalvaDor.Proxies;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Packages;
using Octopus.Shared.Time;

namespace CalvaDor.Tasks.Deploy
{
    public class PackageDeployer : IPackageDeployer
    {
        readonly IClientBroker<IJobService> jobService;
        readonly IJobPoller poller;

        public PackageDeployer(IClientBroker<IJobService> jobService, IJobPoller poller)
        {
            this.jobService = jobService;
            this.poller = poller;
        }

        public void Deploy(MachineEndpoint tentacleEndpoint, StoredPackage package, IEnumerable<Variable> variables, IActivityLog log)
        {
            log.DebugFormat("Deploying package {0} {1} to tentacle {2}", package.PackageId, package.Version, tentacleEndpoint);
            var request = new DeploymentRequest()
            {
                Package = new PackageMetadata()
                {
                    PackageId = package.PackageId, 
                    Version = package.Version, 
                    Size = package.Size
                },
                Variables = variables.ToList()
            };

            var ticket = jobService.Call(tentacleEndpoint, service => service.DeployPackage(request));
            // Blocks until the Tentacle reports the job finished; a false result becomes an
            // exception, so a normal return from Deploy means success.
            var success = poller.PollUntilJobHasFinished(tentacleEndpoint, ticket, log);

            if (!success)
                throw new ActivityFailedException("Deployment on the Tentacle failed.");
        }
    }
}
