/*
 * Carries what is needed to stage one package by agent download for one machine.
 * DependencyIdentity gives back the package identity, so the request can be handled through the
 * stage request interface.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
public class StageAgentDownloadPackageRequest : IStagePackageRequest
{
    public StageAgentDownloadPackageRequest(
        PackageIdentity packageIdentity,
        MachineRequiringPackage machineRequiringPackage,
        bool downloadOnDeploymentTarget,
        DeploymentConnectivityPolicy connectivityPolicy)
    {
        PackageIdentity = packageIdentity;
        MachineRequiringPackage = machineRequiringPackage;
        DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
        ConnectivityPolicy = connectivityPolicy;
    }

    public PackageIdentity PackageIdentity { get; }
    public MachineRequiringPackage MachineRequiringPackage { get; }
    public bool DownloadOnDeploymentTarget { get; }
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; }

    /// <summary>
    /// Always the package identity; this request type has no separate dependency identity.
    /// </summary>
    public DependencyIdentity DependencyIdentity => PackageIdentity;
}
