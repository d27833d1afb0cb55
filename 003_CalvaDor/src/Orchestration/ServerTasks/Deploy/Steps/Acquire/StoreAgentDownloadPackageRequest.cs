/*
 * Carries a request to store one dependency for one machine by agent download. It holds the block
 * correlation id, the dependency identity, the target machine entry, whether the download happens
 * on the deployment target, and the connectivity policy. Its identity is any DependencyIdentity,
 * not only a package.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class StoreAgentDownloadPackageRequest : IStorePackageRequest
    {
        public StoreAgentDownloadPackageRequest(
            CorrelationId blockCorrelationId,
            DependencyIdentity dependencyIdentity,
            MachineRequiringPackage machineRequiringPackage,
            bool downloadOnDeploymentTarget,
            DeploymentConnectivityPolicy connectivityPolicy)
        {
            BlockCorrelationId = blockCorrelationId;
            DependencyIdentity = dependencyIdentity;
            MachineRequiringPackage = machineRequiringPackage;
            DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
            ConnectivityPolicy = connectivityPolicy;
        }

        public CorrelationId BlockCorrelationId { get; }
        public DependencyIdentity DependencyIdentity { get; }
        public MachineRequiringPackage MachineRequiringPackage { get; }
        public bool DownloadOnDeploymentTarget { get; }
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    }
}
