/*
 * Carries a request for a worker lease on behalf of a deployment target that needs a package. It
 * holds the action and dependency identity, the worker pool to lease from, and the candidate
 * package IDs. It also holds the target, a cap on leases, and whether the target serves as
 * context.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class WorkerLeaseRequestForMachineRequiringPackage
    {
        public WorkerLeaseRequestForMachineRequiringPackage(
            string actionId,
            DependencyIdentity identity,
            WorkerPoolId workerPoolId,
            List<PackageIdentity> packagesIdsToConsiderForAcquisition,
            ExecutionsDeploymentTarget target,
            int workerLeaseCap,
            bool useTargetAsContext)
        {
            ActionId = actionId;
            Identity = identity;
            WorkerPoolId = workerPoolId;
            // The list is stored by reference, so later changes by the caller show through this
            // property.
            PackagesIdsToConsiderForAcquisition = packagesIdsToConsiderForAcquisition;
            Target = target;
            WorkerLeaseCap = workerLeaseCap;
            UseTargetAsContext = useTargetAsContext;
        }

        public string ActionId { get; }
        public DependencyIdentity Identity { get; }
        public WorkerPoolId WorkerPoolId { get; }
        public List<PackageIdentity> PackagesIdsToConsiderForAcquisition { get; }
        public ExecutionsDeploymentTarget Target { get; }
        public int WorkerLeaseCap { get; }
        public bool UseTargetAsContext { get; }
    }
}
