/*
 * Acquisition details for a feed package dependency. The package feed provider supplies both the
 * extra variables and the feed description. Process keys join machine, package id, version, feed
 * and download flag, so matching requests can share one acquisition. Offline drop endpoints get a
 * random suffix, so their keys never match.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

class PackageAcquisitionDetailsProvider : IDependencyAcquisitionDetailsProvider
{
    readonly IPackageFeedProvider packageFeedProvider;
    readonly PackageIdentity identity;

    public PackageAcquisitionDetailsProvider(PackageIdentity identity, IPackageFeedProvider packageFeedProvider)
    {
        this.identity = identity;
        this.packageFeedProvider = packageFeedProvider;
    }

    /// <summary>
    /// Passes through to the feed provider for this identity. Every call asks the provider again.
    /// </summary>
    public async Task<Dictionary<string, PropertyValue>> GetAdditionalVariables(ITaskLog log, CancellationToken cancellationToken)
    {
        return await packageFeedProvider.AdditionalVariables(identity, log, cancellationToken);
    }

    /// <summary>
    /// For example, machine Machines-1, package Acme 1.0.0, feed Feeds-1 and download true give
    /// "Machines-1:Acme:1.0.0:Feeds-1:True".
    /// </summary>
    public string GetProcessKey(MachineRequiringPackage machineRequiringPackage, bool downloadOnDeploymentTarget)
    {
        // there may be another step running that is getting the same package for another
        // machine, so allow package deduplication if possible by not including details of the
        // current step in the key.
        var key = $"{machineRequiringPackage.DestinationMachine.Id}:{identity.Id}:{identity.Version}:{identity.FeedId}:{downloadOnDeploymentTarget}";
        // Offline drop destinations get ten random characters appended. Each call then returns a
        // distinct key, so no two requests for these endpoints share an acquisition.
        if (machineRequiringPackage.DestinationMachine.Endpoint is ExecutionsOfflineDropEndpoint)
        {
            key = $"{key}:{RandomStringGenerator.Generate(10)}";
        }

        return key;
    }

    /// <summary>
    /// Uses package id and version only, with no feed or machine, so equal packages from different
    /// feeds get the same key.
    /// </summary>
    public string GetProcessKeyForCalvaDor()
    {
        return $"CalvaDor:{identity.Id}:{identity.Version}";
    }

    public string GetDependencyDescription(ITaskLog deploymentTargetTaskLog)
    {
        // Looks the feed up again on every call, giving text such as the identity followed by "
        // from " and the feed's description.
        var feed = packageFeedProvider.GetPackageFeedFor(identity);
        return identity + " from " + feed.GetDescription();
    }
}
