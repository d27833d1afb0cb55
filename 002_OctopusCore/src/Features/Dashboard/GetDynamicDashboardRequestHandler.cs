/*
 * Builds a dashboard for explicit project and environment lists. It starts from the space's
 * default configuration, puts the request's lists in place of its included projects and
 * environments, and asks the resource factory to build the result for the current user. No stored
 * configuration and no tenant or tag filters are involved.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Dashboard.ExternalDashboard;
using Octopus.Core.Features.Dashboard.MessageContracts;
using Octopus.Core.Features.DashboardConfiguration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Dashboard
{
    public class GetDynamicDashboardRequestHandler : IHandleRequest<GetDynamicDashboardRequest, GetDynamicDashboardResponse>
    {
        readonly IDashboardResourceFactory dashboardResourceFactory;
        readonly LoadDashboardConfiguration loadDashboardConfiguration;

        public GetDynamicDashboardRequestHandler(IDashboardResourceFactory dashboardResourceFactory,
            LoadDashboardConfiguration loadDashboardConfiguration)
        {
            this.dashboardResourceFactory = dashboardResourceFactory;
            this.loadDashboardConfiguration = loadDashboardConfiguration;
        }

        public async Task<GetDynamicDashboardResponse> Handle(GetDynamicDashboardRequest request, CancellationToken cancellationToken)
        {
            var configuration = loadDashboardConfiguration.GetDefault(request.SpaceId);
            // The projects and environments come only from the request, never from a stored
            // configuration.
            configuration.IncludedProjectIds.ReplaceAll(request.Projects);
            configuration.IncludedEnvironmentIds.ReplaceAll(request.Environments);

            // IncludePrevious fills the third argument; the highest-latest-version flag is fixed
            // to false on this path.
            return new GetDynamicDashboardResponse(await dashboardResourceFactory.CreateForCurrentUser(configuration, false, request.IncludePrevious, false, cancellationToken));
        }
    }
}
