/*
 * Translates an ExecutionsV2 worker lease request for a machine needing packages into the
 * orchestration deploy step's request type. The dependency identity and each package identity are
 * converted through their own mappers. The action id, worker pool id, target, lease cap and
 * context flag pass through unchanged.
 */
using System.Linq;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsWorkerLeaseRequestForMachineRequiringPackageToWorkerLeaseRequestForMachineRequiringPackage
    {
        public static WorkerLeaseRequestForMachineRequiringPackage Map(
            ExecutionsWorkerLeaseRequestForMachineRequiringPackage executionsWorkerLeaseRequest)
        {
            var dependencyIdentity = MapFromExecutionsDependencyIdentityToDependencyIdentity.Map(
                executionsWorkerLeaseRequest.Identity);

            // Package identities are mapped one by one in source order and collected into a new
            // list; an empty input gives an empty list.
            var packagesToConsiderForAcquisition = executionsWorkerLeaseRequest.PackagesIdsToConsiderForAcquisition
                .Select(MapFromExecutionsPackageIdentityToPackageIdentity.Map)
                .ToList();

            return new WorkerLeaseRequestForMachineRequiringPackage(
                executionsWorkerLeaseRequest.ActionId,
                dependencyIdentity,
                executionsWorkerLeaseRequest.WorkerPoolId,
                packagesToConsiderForAcquisition,
                executionsWorkerLeaseRequest.Target,
                executionsWorkerLeaseRequest.WorkerLeaseCap,
                executionsWorkerLeaseRequest.UseTargetAsContext
            );
        }
    }
}
