/*
 * Describes a request to stage one dependency on one machine: the dependency, the machine, whether
 * the download runs on the deployment target, and the connectivity policy.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Connectivity;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IStagePackageRequest 
    {
        MachineRequiringPackage MachineRequiringPackage { get; }
        bool DownloadOnDeploymentTarget { get; }
        DependencyIdentity DependencyIdentity { get; }
        DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    }
}
