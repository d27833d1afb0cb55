/*
 * Answers a request for a space's dashboard configuration. It loads the stored or default
 * configuration for the request's space through LoadDashboardConfiguration, maps it to a resource
 * and wraps that in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DashboardConfiguration.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using DashboardConfigurationMappings = Octopus.Core.Mapping.Mappings.DashboardConfigurationMappings;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DashboardConfiguration;

public class GetDashboardConfigurationRequestHandler : IHandleRequest<GetDashboardConfigurationRequest, GetDashboardConfigurationResponse>
{
    readonly LoadDashboardConfiguration loadDashboardConfiguration;
    /// <summary>
    /// Maps the configuration model to the resource object returned in the response.
    /// </summary>
    readonly DashboardConfigurationMappings.ICreateDashboardConfigurationResourceFromDashboardConfiguration resourceCreator;
    readonly IOctopusPrincipalProvider octopusPrincipalProvider;

    public GetDashboardConfigurationRequestHandler(
        LoadDashboardConfiguration loadDashboardConfiguration,
        DashboardConfigurationMappings.ICreateDashboardConfigurationResourceFromDashboardConfiguration resourceCreator,
        IOctopusPrincipalProvider octopusPrincipalProvider)
    {
        this.loadDashboardConfiguration = loadDashboardConfiguration;
        this.resourceCreator = resourceCreator;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
    }

    public async Task<GetDashboardConfigurationResponse> Handle(GetDashboardConfigurationRequest request, CancellationToken cancellationToken)
    {
        // Only the space id is read from the request. No dashboard filters are applied here, so
        // the resource shows the configuration as loaded.
        var dashboardConfiguration = await loadDashboardConfiguration.LoadOrDefault(request.SpaceId, cancellationToken);
        return new GetDashboardConfigurationResponse(resourceCreator.Create(dashboardConfiguration));
    }
}
