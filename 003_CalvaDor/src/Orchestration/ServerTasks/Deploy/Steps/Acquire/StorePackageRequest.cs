/*
 * Carries a request to store one dependency for one machine, passed through the store request
 * interface. Compared with the agent download and offline drop store requests, it adds a separate
 * log block correlation id next to the block correlation id. Both ids are kept as given, and
 * nothing here checks that they differ.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class StorePackageRequest : IStorePackageRequest
    {
        public StorePackageRequest(CorrelationId blockCorrelationId,
            DependencyIdentity dependencyIdentity,
            MachineRequiringPackage machineRequiringPackage,
            bool downloadOnDeploymentTarget,
            CorrelationId logBlockCorrelationId,
            DeploymentConnectivityPolicy connectivityPolicy)
        {
            BlockCorrelationId = blockCorrelationId;
            DependencyIdentity = dependencyIdentity;
            MachineRequiringPackage = machineRequiringPackage;
            DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
            LogBlockCorrelationId = logBlockCorrelationId;
            ConnectivityPolicy = connectivityPolicy;
        }

        public CorrelationId BlockCorrelationId { get; }
        public DependencyIdentity DependencyIdentity { get; }
        public MachineRequiringPackage MachineRequiringPackage { get; }
        public bool DownloadOnDeploymentTarget { get; }
        public CorrelationId LogBlockCorrelationId { get; }
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    }
}
