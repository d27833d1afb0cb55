/*
 * Builds the cluster health resource by reading three signals in turn: the maintenance
 * configuration singleton, the cached license check, and whether every cluster node is draining
 * tasks. Each result is written onto the resource. GetDescription runs only after all three are
 * set, because it reads those flags back from the resource to decide what to say. The license
 * check result is passed along with the resource because its summary message is needed when the
 * license is not compliant.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Maintenance;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Routes.Api;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.Clustering;
using System.Text;

namespace Octopus.Core.Features.ServerStatus;

class GetServerStatusHealthRequestHandler : IHandleRequest<GetServerStatusHealthRequest, GetServerStatusHealthResponse>
{
    private readonly IReadOnlyDocumentStore<MaintenanceConfiguration, string> maintenanceConfigDocumentStore;
    private readonly ICachedLicenseChecker cachedLicenseChecker;
    private readonly IOctopusClusterService clusterService;

    public GetServerStatusHealthRequestHandler(
        IReadOnlyDocumentStore<MaintenanceConfiguration, string> maintenanceConfigDocumentStore,
        ICachedLicenseChecker cachedLicenseChecker,
        IOctopusClusterService clusterService)
    {
        this.maintenanceConfigDocumentStore = maintenanceConfigDocumentStore;
        this.cachedLicenseChecker = cachedLicenseChecker;
        this.clusterService = clusterService;
    }

    public async Task<GetServerStatusHealthResponse> Handle(GetServerStatusHealthRequest request, CancellationToken cancellationToken)
    {
        var api = Route.Api.ForSystem();

        var resource = new ServerStatusHealthResource
        {
            Links = LinkCollection.Self(api.ServerStatus.Health)
                .Add("Index", api.ServerStatus.Index)
        };

        var maintenanceModeConfiguration = await maintenanceConfigDocumentStore.GetAsync(MaintenanceConfiguration.SingletonId, cancellationToken);
        resource.IsEntireClusterReadOnly = maintenanceModeConfiguration.IsInMaintenanceMode;

        var licenseCheckResult = cachedLicenseChecker.CheckCurrentLicense();
        resource.IsCompliantWithLicense = licenseCheckResult.IsCompliant;

        resource.IsEntireClusterDrainingTasks = await clusterService.IsEntireClusterDrainingTasks(cancellationToken);

        resource.Description = GetDescription(resource, licenseCheckResult);

        return new GetServerStatusHealthResponse(resource);
    }

    /// <summary>
    /// Returns one fixed sentence when the resource reports normal operation. Otherwise it appends
    /// one line per problem in a fixed order: maintenance mode, then draining, then license. For
    /// example, a read-only cluster with a non-compliant license yields the maintenance line
    /// followed by the license summary on a second line.
    /// </summary>
    string GetDescription(ServerStatusHealthResource resource, LicenseCheckResult licenseCheckResult)
    {
        if (resource.IsOperatingNormally)
            return "The CalvaDor cluster is operating normally.";

        var stringBuilder = new StringBuilder();

        if (resource.IsEntireClusterReadOnly)
            stringBuilder.AppendLine("Maintenance Mode is enabled making the cluster read-only for most users.");

        if (resource.IsEntireClusterDrainingTasks)
            stringBuilder.AppendLine("All CalvaDor nodes in this cluster are draining tasks.");

        if (!resource.IsCompliantWithLicense)
            stringBuilder.AppendLine(licenseCheckResult.GetComplianceSummaryMessage(true));

        // AppendLine leaves a newline after the last message, and TrimEnd removes it so the
        // description ends with that message's text.
        return stringBuilder.ToString().TrimEnd();
    }
}
