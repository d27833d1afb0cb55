/*
 * Builds one page of the tenant-by-environment dashboard for a single project. Handle picks the
 * saved or default dashboard configuration for the space, narrows it with the request's filters
 * and project, and asks the dashboard factory for the current user's view. It then loads the
 * project to decide whether to prepend a synthetic "Untenanted" row and records the tenant count.
 * Only after that does it trim tenants and their dashboard items to the requested page, so the
 * returned total covers every row, not just the page.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using Octopus.Core.Features.Dashboard.ExternalDashboard;
using Octopus.Core.Features.DashboardConfiguration;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Dashboard.Bff
{
    public class GetTenantedProjectDashboardBffRequestHandler : IHandleRequest<GetTenantedProjectDashboardBffRequest, GetTenantedProjectDashboardBffResponse>
    {
        readonly IDashboardResourceFactory dashboardResourceFactory;
        readonly LoadDashboardConfiguration loadDashboardConfiguration;
        readonly DashboardConfigurationFilterer dashboardConfigurationFilterer;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public GetTenantedProjectDashboardBffRequestHandler(IDashboardResourceFactory dashboardResourceFactory,
            LoadDashboardConfiguration loadDashboardConfiguration,
            DashboardConfigurationFilterer dashboardConfigurationFilterer,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.dashboardResourceFactory = dashboardResourceFactory;
            this.loadDashboardConfiguration = loadDashboardConfiguration;
            this.dashboardConfigurationFilterer = dashboardConfigurationFilterer;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task<GetTenantedProjectDashboardBffResponse> Handle(GetTenantedProjectDashboardBffRequest request,
            CancellationToken cancellationToken)
        {
            // ShowAll bypasses any stored configuration and starts from the space default;
            // otherwise a saved configuration is used when one exists.
            var configuration = request.ShowAll
                ? loadDashboardConfiguration.GetDefault(request.SpaceId)
                : await loadDashboardConfiguration.LoadOrDefault(request.SpaceId, cancellationToken);

            // Filters are applied in place on the configuration before the dashboard is built, so
            // the factory works from the narrowed configuration for this project.
            await dashboardConfigurationFilterer.ApplyFilters(configuration, request, request.ProjectId, cancellationToken);

            var dashboard = await dashboardResourceFactory.CreateForCurrentUser(configuration,
                request.HighestLatestVersionPerProjectAndEnvironment,
                false,
                false,
                cancellationToken);

            // ProjectId.Value assumes the request carries a project id, which the Required
            // attribute on the contract demands.
            var document = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // The untenanted row is offered only when the project allows untenanted deployments
            // and neither a tag nor a tenant is selected; any selected tag or tenant hides it.
            var shouldIncludeUntenanted = document.CanPerformUntenantedDeployments()
                && request.SelectedTags.None()
                && request.SelectedTenants.None();

            // Inserting at index 0 puts the row first, so it lands on the first page. Its null Id
            // is what lets dashboard items with no TenantId survive the page trim below.
            if (shouldIncludeUntenanted)
                dashboard.Tenants.Insert(0, new()
                {
                    Id = null,
                    Name = "Untenanted",
                    TenantTags = new(),
                    ProjectEnvironments = new Dictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>(),
                    Links = new()
                });

            // Counted after the insert and before paging: with 25 tenants plus the untenanted row
            // this is 26, even when the page holds ten.
            var totalTenants = dashboard.Tenants.Count;
            
            RemoveBasedOnPageLimit(dashboard, request);

            return new GetTenantedProjectDashboardBffResponse(dashboard, totalTenants);
        }

        /// <summary>
        /// Example: 26 rows with Skip 20 and Take 10 keep rows 21 to 26. The id set is rebuilt from
        /// the kept rows and items for any other tenant are dropped; an item with no tenant maps to
        /// null and stays only if the untenanted row is on this page.
        /// </summary>
        static void RemoveBasedOnPageLimit(DashboardResource dashboard, IPaginationRequest request)
        {
            dashboard.Tenants = dashboard.Tenants.Skip(request.Skip).Take(request.Take).ToList();
            var tenantIdsInResponse = dashboard.Tenants.Select(t => t.Id).ToHashSet();
            dashboard.Items = dashboard.Items.Where(i => tenantIdsInResponse.Contains(i.TenantId?.Value)).ToList();
        }
    }
}
