/*
 * Answers a dashboard request for one space by choosing a dashboard configuration, narrowing it
 * with the request's filters and handing it to the resource factory, which builds the dashboard
 * for the current user. Filtering runs after the configuration is chosen, so the filters act on
 * either the default or the loaded configuration.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Dashboard.ExternalDashboard;
using Octopus.Core.Features.Dashboard.MessageContracts;
using Octopus.Core.Features.DashboardConfiguration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Dashboard
{
    public class GetDashboardRequestHandler : IHandleRequest<GetDashboardRequest, GetDashboardResponse>
    {
        readonly IDashboardResourceFactory dashboardResourceFactory;
        readonly LoadDashboardConfiguration loadDashboardConfiguration;
        readonly DashboardConfigurationFilterer dashboardConfigurationFilterer;

        public GetDashboardRequestHandler(IDashboardResourceFactory dashboardResourceFactory,
            LoadDashboardConfiguration loadDashboardConfiguration,
            DashboardConfigurationFilterer dashboardConfigurationFilterer)
        {
            this.dashboardResourceFactory = dashboardResourceFactory;
            this.loadDashboardConfiguration = loadDashboardConfiguration;
            this.dashboardConfigurationFilterer = dashboardConfigurationFilterer;
        }

        public async Task<GetDashboardResponse> Handle(GetDashboardRequest request, CancellationToken cancellationToken)
        {
            // ShowAll takes the space default synchronously and ignores any stored configuration;
            // otherwise the awaited LoadOrDefault result is used.
            var configuration = request.ShowAll
                ? loadDashboardConfiguration.GetDefault(request.SpaceId)
                : await loadDashboardConfiguration.LoadOrDefault(request.SpaceId, cancellationToken);

            await dashboardConfigurationFilterer.ApplyFilters(configuration, request, request.ProjectId, cancellationToken);

            // Only the highest-latest-version flag comes from the request; the next two arguments
            // are fixed to false here.
            return new GetDashboardResponse(await dashboardResourceFactory.CreateForCurrentUser(configuration, request.HighestLatestVersionPerProjectAndEnvironment, false, false, cancellationToken));
        }
    }
}
