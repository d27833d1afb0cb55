/*
 * Carries the same fields as the stage request, plus a BlockCorrelationId that correlates the
 * store operation with its block.
 */
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Connectivity;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IStorePackageRequest 
    {
        CorrelationId BlockCorrelationId { get; }
        DependencyIdentity DependencyIdentity { get; }
        MachineRequiringPackage MachineRequiringPackage { get; }
        bool DownloadOnDeploymentTarget { get; }
        DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    }
}
