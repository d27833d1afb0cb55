using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsWorkerLeaseRequestForMachineRequiringPackage : IDeepCloneable<ExecutionsWorkerLeaseRequestForMachineRequiringPackage>, IEquatable<ExecutionsWorkerLeaseRequestForMachineRequiringPackage>, IMachineRequiringPackage
    {
        /// <summary>
        /// Stores every argument without checks; the acquisition list is kept by reference, so it
        /// should not be changed after the request is built.
        /// </summary>
        public ExecutionsWorkerLeaseRequestForMachineRequiringPackage(
            string actionId,
            ExecutionsDependencyIdentity identity,
            WorkerPoolId workerPoolId,
            List<ExecutionsPackageIdentity> packagesIdsToConsiderForAcquisition,
            ExecutionsDeploymentTarget target,
            int workerLeaseCap,
            bool useTargetAsContext)
        {
            ActionId = actionId;
            Identity = identity;
            WorkerPoolId = workerPoolId;
            PackagesIdsToConsiderForAcquisition = packagesIdsToConsiderForAcquisition;
            Target = target;
            // Upper bound on concurrent leases the pool may hold for this machine; a cap of 1, for
            // example, makes a second request wait as it would for a single agent.
            WorkerLeaseCap = workerLeaseCap;
            UseTargetAsContext = useTargetAsContext;
        }

        public string ActionId { get; }
        public ExecutionsDependencyIdentity Identity { get; }
        public WorkerPoolId WorkerPoolId { get; }
        public List<ExecutionsPackageIdentity> PackagesIdsToConsiderForAcquisition { get; }
        public ExecutionsDeploymentTarget Target { get; }

        /// <summary>
        /// The maximum number of concurrent leases on this machine the requested worker pool is allowed to have
        /// Ideally this is done on the claiming endpoint, but we need to have a list of MachineIds for that to work, so we do it here instead
        /// The maximum is important to simulate waiting for an agent (vs waiting for limits that don't exist for agents, or a mixed limit for workers)
        /// </summary>
        public int WorkerLeaseCap { get; }
        /// <summary>
        /// When true, the deployment target is used as the context for the work instead of a worker
        /// from the pool.
        /// </summary>
        public bool UseTargetAsContext { get; }
    }
}
