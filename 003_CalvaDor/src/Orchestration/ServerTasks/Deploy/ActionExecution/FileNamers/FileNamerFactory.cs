/*
 * Picks the file naming scheme for a deployment target from the type of its endpoint, checking the
 * types in a fixed order. The first match wins, and an endpoint that matches none of the checks
 * throws NotSupportedException naming its target type.
 */
using System;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers
{
    public class FileNamerFactory : IFileNamerFactory
    {
        public IFileNamer CreateDefaultFileNamer()
        {
            return new CurrentDirectoryFileNamer();
        }

        public IFileNamer CreateForMachine(ExecutionsMachine machine, ScriptTicket scriptTicket)
        {
            var endpoint = machine.Endpoint;

            // Kubernetes tentacle endpoints are tested before the general tentacle configuration
            // check, though both get current-directory names.
            if (endpoint is ExecutionsKubernetesTentacleEndpoint)
            {
                return new CurrentDirectoryFileNamer();
            }

            if (endpoint.TryGetTentacleEndpointConfiguration(out _))
            {
                return new CurrentDirectoryFileNamer();
            }

            if (endpoint is ExecutionsSshEndpoint)
            {
                // SSH names need the script ticket and the machine slug to build the remote
                // working directory.
                return new SshFileNamer(new SshBashPaths(scriptTicket, machine.Slug));
            }

            if (endpoint is ExecutionsOfflineDropEndpoint)
            {
                return new OfflineDropFileNamer();
            }

            throw new NotSupportedException($"{machine.Endpoint.DeploymentTargetType.Id} endpoints cannot be used with file namers");
        }
    }
}
