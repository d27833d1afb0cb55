/*
 * Resolves the machine endpoints that a set of deployment steps target. Each step ID is looked up
 * as an action in the manifest's process, and that action's variables give the machine IDs in its
 * target roles. Duplicate IDs across steps are dropped. A machine that cannot be loaded is logged
 * as an error and skipped, and the endpoints are collected in a set so the returned list holds
 * each one once.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Variables;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    static class AcquisitionHelpers
    {
        public static IList<MachineEndpoint> GetAcquiringEndpoints(ILog log, IEnumerable<string> stepIds, IDeploymentManifest manifest, IDocumentSession session)
        {
            var machineIds = stepIds
                .Select(manifest.Process.FindAction) // All actions
                .Select(step => new { step, stepVariables = manifest.GetVariableDefinitions(step) }) // With their variables
                .SelectMany(
                    a => a.stepVariables.GetMachinesInActionTargetRoles(),
                    (a, machineId) => machineId)
                .Distinct();

            var coll = new HashSet<MachineEndpoint>();
            foreach (var machineId in machineIds)
            {
                var machine = session.Load<Machine>(machineId);
                if (machine == null)
                {
                    log.ErrorFormat("The machine {0} does not exist at time of deployment", machineId);
                    continue;
                }

                coll.Add(machine.Endpoint);
            }
            return coll.ToList();
        }
    }
}
