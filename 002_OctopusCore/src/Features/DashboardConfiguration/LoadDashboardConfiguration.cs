/*
 * Reads the current user's dashboard configuration for a space, falling back to an unsaved default
 * when none is stored.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DashboardConfiguration.MessageContracts;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DashboardConfiguration;

public class LoadDashboardConfiguration(
    IReadOnlyDocumentStore<Model.Dashboards.DashboardConfiguration, string> dashboardConfigurationStore,
    IOctopusPrincipalProvider octopusPrincipalProvider
)
{
    public async Task<Model.Dashboards.DashboardConfiguration> LoadOrDefault(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The fallback is built in memory and is not added to the store here.
        return await LoadOrNull(spaceId, cancellationToken) ?? GetDefault(spaceId);
    }

    public async Task<Model.Dashboards.DashboardConfiguration?> LoadOrNull(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // Matches on both the principal's user id and the space, so each user has a separate
        // configuration per space. FirstOrDefaultAsync returns null when nothing matches, and with
        // no ordering it returns an unspecified one if several match.
        return await dashboardConfigurationStore.Query()
            .Where(c => c.UserId == octopusPrincipalProvider.UserId.Value && c.SpaceId == spaceId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the space id's string as the configuration id, so the defaults for different users in
    /// one space share the same id.
    /// </summary>
    public Model.Dashboards.DashboardConfiguration GetDefault(SpaceId spaceId)
    {
        return new Model.Dashboards.DashboardConfiguration(
            spaceId,
            spaceId.Value.ToDashboardConfigurationId(),
            octopusPrincipalProvider.UserId.Value);
    }
}
