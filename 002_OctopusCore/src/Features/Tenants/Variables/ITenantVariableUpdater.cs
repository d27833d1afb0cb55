using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Tenants.Variables;

/// <summary>
/// Call after a synchronizer has built the SyncMaps; this is the step that writes them for the
/// given tenant.
/// </summary>
public interface ITenantVariableUpdater
{
    /// <summary>
    /// Updates saved tenant variables to match the given SyncMaps.
    /// </summary>
    /// <param name="map">A list of SyncMaps to apply</param>
    /// <param name="tenant">The tenant whose variables should be updated.</param>
    Task Update(IReadOnlyCollection<SyncMap> map, Tenant tenant, CancellationToken cancellationToken);
}
