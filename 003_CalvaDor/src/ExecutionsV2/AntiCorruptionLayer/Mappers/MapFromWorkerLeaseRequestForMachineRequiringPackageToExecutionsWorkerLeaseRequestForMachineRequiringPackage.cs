/*
 * Converts an orchestration worker lease request into the ExecutionsV2 worker-leasing model.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromWorkerLeaseRequestForMachineRequiringPackageToExecutionsWorkerLeaseRequestForMachineRequiringPackage
{
    public static ExecutionsWorkerLeaseRequestForMachineRequiringPackage Map(
        WorkerLeaseRequestForMachineRequiringPackage workerLeaseRequest)
    {
        // The dependency identity and each candidate package id go through their own mappers.
        // `ToList` builds the package list eagerly, keeping the source order.
        var identity = MapFromDependencyIdentityToExecutionsDependencyIdentity.Map(workerLeaseRequest.Identity);
        var packagesIdsToConsiderForAcquisition = workerLeaseRequest.PackagesIdsToConsiderForAcquisition
            .Select(MapFromPackageIdentityToExecutionsPackageIdentity.Map).ToList();

        // The action id, worker pool id, target, lease cap and use-target-as-context flag are
        // passed through unchanged.
        return new ExecutionsWorkerLeaseRequestForMachineRequiringPackage(
            workerLeaseRequest.ActionId, identity,
            workerLeaseRequest.WorkerPoolId, packagesIdsToConsiderForAcquisition,
            workerLeaseRequest.Target, workerLeaseRequest.WorkerLeaseCap,
            workerLeaseRequest.UseTargetAsContext);
    }
}
