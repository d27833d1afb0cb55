/*
 * Offers two asynchronous ways to get DashboardResourceSourceData. LoadCached takes only the
 * previous-successful-items flag. LoadFresh also takes an explicit read-only list of release ids.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Dashboard.ExternalDashboard
{
    public interface IDashboardResourceSourceDataFactory
    {
        Task<DashboardResourceSourceData> LoadCached(bool includePreviousSuccessfulItems, CancellationToken cancellationToken);
        /// <summary>
        /// Shares the includePreviousSuccessfulItems flag with LoadCached, so both paths can be
        /// asked for the same extra items.
        /// </summary>
        Task<DashboardResourceSourceData> LoadFresh(
            IReadOnlyList<ReleaseId> releaseIds,
            bool includePreviousSuccessfulItems,
            CancellationToken cancellationToken);
    }
}
