/*
 * Declares one asynchronous method that builds a DashboardResource for the current user from a
 * dashboard configuration. Three boolean flags shape which items the result includes.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Dashboard.ExternalDashboard
{
    public interface IDashboardResourceFactory
    {
        Task<DashboardResource> CreateForCurrentUser(Model.Dashboards.DashboardConfiguration configuration,
            bool highestLatestVersionPerProjectAndEnvironment, bool includePreviousSuccessfulItems,
            bool includeEmptyProjectGroups, CancellationToken cancellationToken);
    }
}
