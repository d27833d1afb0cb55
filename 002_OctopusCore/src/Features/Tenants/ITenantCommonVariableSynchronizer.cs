using System.Collections.Generic;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Tenants;

/// <summary>
/// Builds the changes without applying them; hand the returned SyncMaps to ITenantVariableUpdater
/// to persist them.
/// </summary>
public interface ITenantCommonVariableSynchronizer
{
    /// <summary>
    /// Builds a list of <see cref="SyncMap">SyncMaps</see> to change tenant variables to a state that matches the given arguments.
    /// </summary>
    /// <param name="libraryVariableSets">Library variable sets to consider when synchronizing against the posted tenant variables.</param>
    /// <param name="variables">Variables to consider when synchronizing against the posted tenant variables.</param>
    /// <param name="existingVariableValues">Saved tenant variables, where combined with <paramref name="variables"/>, defines the state to synchronize to.</param>
    /// <returns>A list of <see cref="SyncMap">SyncMaps</see>.</returns>
    IEnumerable<SyncMap> SyncVariables(
        IReadOnlyCollection<LibraryVariableSet> libraryVariableSets,
        TenantCommonVariablePayload[] variables,
        IReadOnlyCollection<TenantVariable> existingVariableValues);
}
