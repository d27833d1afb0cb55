/*
 * Carries what is needed to stage one package through an offline drop endpoint for one machine. It
 * holds the machine id, the endpoint, the acquisition context, a child block correlation id, the
 * target machine entry, and the connectivity policy. DependencyIdentity gives back the package
 * identity, so the request can be used through the stage request interface.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class StageOfflineDropPackageRequest : IStagePackageRequest
    {
        public StageOfflineDropPackageRequest(
            string machineId,
            OfflineDropEndpoint offlineDropEndpoint,
            PackageAcquisitionContext packageAcquisitionContext,
            PackageIdentity packageIdentity,
            CorrelationId childBlockCorrelationId,
            MachineRequiringPackage machineRequiringPackage,
            bool downloadOnDeploymentTarget,
            DeploymentConnectivityPolicy connectivityPolicy)
        {
            MachineId = machineId;
            OfflineDropEndpoint = offlineDropEndpoint;
            PackageAcquisitionContext = packageAcquisitionContext;
            PackageIdentity = packageIdentity;
            ChildBlockCorrelationId = childBlockCorrelationId;
            MachineRequiringPackage = machineRequiringPackage;
            DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
            ConnectivityPolicy = connectivityPolicy;
        }

        public string MachineId { get; }
        public OfflineDropEndpoint OfflineDropEndpoint { get; }
        public PackageAcquisitionContext PackageAcquisitionContext { get; }
        public PackageIdentity PackageIdentity { get; }
        public CorrelationId ChildBlockCorrelationId { get; }
        public MachineRequiringPackage MachineRequiringPackage { get; }
        public bool DownloadOnDeploymentTarget { get; }
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; }
        
        /// <summary>
        /// Always the package identity, as in the agent download stage request.
        /// </summary>
        public DependencyIdentity DependencyIdentity => PackageIdentity;
    }
}
