/*
 * Acquisition details for a git resource dependency. It supplies no extra variables. Its keys are
 * built from the resource id and version, with no feed part.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

class GitResourceAcquisitionDetailsProvider : IDependencyAcquisitionDetailsProvider
{
    readonly GitResourceIdentity identity;

    public GitResourceAcquisitionDetailsProvider(GitResourceIdentity identity)
    {
        this.identity = identity;
    }

    public async Task<Dictionary<string, PropertyValue>> GetAdditionalVariables(ITaskLog log, CancellationToken cancellationToken)
    {
        // Finishes synchronously and returns a new empty dictionary each call.
        await Task.CompletedTask;
        return new Dictionary<string, PropertyValue>();
    }

    public string GetProcessKey(MachineRequiringPackage machineRequiringPackage, bool downloadOnDeploymentTarget)
    {
        // The key is machine id, resource id, version and the download flag. Two steps asking for
        // the same resource on the same machine get equal keys.
        return $"{machineRequiringPackage.DestinationMachine.Id}:{identity.Id}:{identity.Version}:{downloadOnDeploymentTarget}";
    }

    /// <summary>
    /// Leaves out machine and download flag, so every request for one id and version shares this
    /// key.
    /// </summary>
    public string GetProcessKeyForCalvaDor()
    {
        return $"CalvaDor:{identity.Id}:{identity.Version}";
    }

    public string GetDependencyDescription(ITaskLog deploymentTargetTaskLog)
    {
        // The description is just the identity's ToString, with no feed details.
        return identity.ToString();
    }
}
