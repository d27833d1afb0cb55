using System.Collections.Generic;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Tenants.Variables;

/// <summary>
/// Builds changes only; persist the returned SyncMaps through ITenantVariableUpdater.
/// </summary>
public interface ITenantProjectVariableSynchronizer
{
    /// <summary>
    /// Builds a list of <see cref="SyncMap">SyncMaps</see> to change project tenant variables to a state that matches the given arguments.
    /// </summary>
    /// <param name="projects">The projects containing the variable sets modified in <paramref name="variables"/></param>
    /// <param name="variables">Project tenant variables to consider when synchronizing against saved state in <paramref name="existingVariableValues"/></param>
    /// <param name="existingVariableValues">Saved tenant variables, where combined with <paramref name="variables"/>, defines the state to synchronize to</param>
    /// <returns>A list of <see cref="SyncMap">SyncMaps</see>.</returns>
    IEnumerable<SyncMap> SyncVariables(
        IReadOnlyCollection<Project> projects,
        TenantProjectVariablePayload[] variables,
        IReadOnlyCollection<TenantVariable> existingVariableValues);
}
