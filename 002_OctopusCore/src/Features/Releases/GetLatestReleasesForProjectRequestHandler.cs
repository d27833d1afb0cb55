/*
 * Lists the latest dashboard entries for one project, keeping only those the caller may view. The
 * project is loaded and its dashboard read first; the per-item view check and the mapping to
 * LatestReleaseResource then run inside a unit of work, using that unit's query executor.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Releases;

public class GetLatestReleasesForProjectRequestHandler(
    IDashboard dashboard,
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    IUnitOfWorkExecutor unitOfWorkExecutor) : IHandleRequest<GetLatestReleasesForProjectRequest, GetLatestReleasesForProjectResponse>
{
    public async Task<GetLatestReleasesForProjectResponse> Handle(GetLatestReleasesForProjectRequest forProjectRequest, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(forProjectRequest.ProjectId.Value, cancellationToken);

        // The dashboard is read outside the unit of work; only the filtering below runs inside it.
        var dashboardItems = dashboard.Get(true, project);

        return new GetLatestReleasesForProjectResponse(await unitOfWorkExecutor.Execute(
            async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
            {
                await Task.CompletedTask;
                // Items the access checker refuses are silently dropped rather than raising an
                // error. A checker is fetched from the query executor for each item.
                return dashboardItems.UnrestrictedItems
                    .Where(i => queryExecutor.GetAccessChecker<DashboardItem>().CanView(i).IsAllowed)
                    .Select(MapToLatestReleaseResource)
                    .ToArray();
            },
            cancellationToken));
    }

    /// <summary>
    /// Copies ids, version, tenant and completion time, and converts the dashboard state with
    /// ToTaskState.
    /// </summary>
    static LatestReleaseResource MapToLatestReleaseResource(DashboardItem source)
    {
        return new LatestReleaseResource(source.EnvironmentId, source.ReleaseId, source.State.ToTaskState(), source.Version)
        {
            TenantId = source.TenantId,
            CompletedTime = source.CompletedTime
        };
    }
}
