/*
 * Removes or narrows tenant variables that no longer fit a tenant's project and environment links.
 * There are two entry paths. The tenant path runs when a tenant's links shrink. The project path
 * runs when a project drops templates or changes its library variable sets, or is deleted. Each
 * path builds a dictionary from owner id to the environments that still reach that owner.
 * ReconcileVariables then uses that dictionary to delete variables that are no longer connected
 * and to trim orphaned environment scopes from the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants
{
    public class TenantVariableRemover : ITenantVariableRemover
    {
        /// <summary>
        /// Projects are read to learn which library variable sets each one includes.
        /// </summary>
        readonly IDocumentStore<Project, string> projectStore;
        readonly IDocumentStore<TenantVariable, string> tenantVariableStore;
        readonly IDocumentStore<Tenant, string> tenantStore;

        public TenantVariableRemover(
            IDocumentStore<Project, string> projectStore,
            IDocumentStore<TenantVariable, string> tenantVariableStore,
            IDocumentStore<Tenant, string> tenantStore)
        {
            this.projectStore = projectStore;
            this.tenantVariableStore = tenantVariableStore;
            this.tenantStore = tenantStore;
        }

        /// <summary>
        /// The newProjectEnvironments argument is the tenant's proposed project-to-environment
        /// links, which are compared against the links the tenant has now.
        /// </summary>
        public async Task RemoveTenantVariablesForTenant(Tenant tenant,
            IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> newProjectEnvironments,
            CancellationToken cancellationToken)
        {
            // Only losing a link triggers work, since adding links cannot orphan an existing
            // variable.
            if (!HaveMappingsChanged(tenant, newProjectEnvironments)) return;

            var existingVariables = (await tenantVariableStore.Query()
                .Where(v => v.TenantId == tenant.Id.ToTenantId())
                .ToListAsync(cancellationToken)).ToArray();

            if (existingVariables.Length == 0) return;

            // The connections dictionary uses raw id strings as keys. Project ids come first, and
            // library variable set ids are added below, so both kinds of owner can be looked up in
            // the same dictionary.
            var projectIds = newProjectEnvironments.Select(m => m.Key.Value);

            var projects = (await projectStore.TryGetManyAsync(projectIds.ToList(), cancellationToken)).ToArray();
            var connections = newProjectEnvironments.ToDictionary(
                pair => pair.Key.Value,
                pair => new ReferenceCollection<DeploymentEnvironmentId>(pair.Value));
            foreach (var project in projects)
            {
                var includedLibraryVariableSetIds = project.IncludedLibraryVariableSetIds;
                // Each library set inherits the environments of the project that includes it.
                var environmentIds = newProjectEnvironments[project.Id.ToProjectId()];
                foreach (var libraryVariableSetId in includedLibraryVariableSetIds)
                {
                    // A set included by several projects gathers the union of their environments.
                    // For example, P1 includes LVS-1 with E1 and P2 includes LVS-1 with E2, so the
                    // entry for LVS-1 becomes E1 and E2.
                    if (connections.TryGetValue(libraryVariableSetId, out var environmentsForVariableId))
                    {
                        environmentsForVariableId.AddRange(environmentIds);
                    }
                    else
                    {
                        connections[libraryVariableSetId] = new ReferenceCollection<DeploymentEnvironmentId>(environmentIds);
                    }
                }
            }

            await ReconcileVariables(connections, existingVariables, cancellationToken);
        }

        /// <summary>
        /// Returns true when at least one current project-environment pair is missing from the new
        /// links. For example, if the current pairs are (P1,E1) and (P1,E2) and the new pair is
        /// only (P1,E1), it returns true.
        /// </summary>
        static bool HaveMappingsChanged(Tenant tenant, IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> newProjectEnvironments)
        {
            var currentMappings = ExplodeProjectEnvironmentMappings(tenant.GetProjectEnvironments());
            var newMappings = ExplodeProjectEnvironmentMappings(newProjectEnvironments);

            return currentMappings.Except(newMappings).ToList().Any();
        }

        /// <summary>
        /// Whether a variable is connected, and which of its scopes are orphaned, is decided by the
        /// variable's own IsConnected and GetOrphanedScopes against the connections dictionary.
        /// </summary>
        async Task ReconcileVariables(IReadOnlyDictionary<string, ReferenceCollection<DeploymentEnvironmentId>> connections, IReadOnlyCollection<TenantVariable> existingVariables, CancellationToken cancellationToken)
        {
            var variablesToRemove = existingVariables.Where(v => !v.IsConnected(connections)).ToArray();

            // Unconnected variables are deleted first, and only the survivors are considered for
            // scope trimming below.
            await variablesToRemove.ToAsyncEnumerable()
                .DoAsync(async (t, ct) => await tenantVariableStore.Remove(t, ct, true), cancellationToken)
                .DoneAsync(cancellationToken);

            await existingVariables.Except(variablesToRemove).ToAsyncEnumerable()
                .DoAsync(async (var, ct) =>
                {
                    var orphanedScopes = var.GetOrphanedScopes(connections);

                    // A variable is written back only when at least one of its scopes was dropped,
                    // which avoids needless updates.
                    if (orphanedScopes.Count != 0)
                    {
                        // The remaining scopes are reduced to their environment ids and reapplied
                        // to the variable.
                        var.ChangeVariableScopes(var.VariableScopes
                            .Except(orphanedScopes)
                            .Select(scope => scope.EnvironmentId));
                        await tenantVariableStore.Update(var, ct);
                    }
                }, cancellationToken
            ).DoneAsync(cancellationToken);
        }

        /// <summary>
        /// Flattens the links into one pair per project and environment. Projects with no
        /// environments yield no pairs, so {P1:[E1,E2], P2:[]} becomes (P1,E1) and (P1,E2).
        /// </summary>
        static ProjectEnvironmentMapping[] ExplodeProjectEnvironmentMappings(IEnumerable<KeyValuePair<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>> projectEnvironments)
        {
            return projectEnvironments
                .Where(kv => kv.Value.Count > 0)
                .SelectMany(kv => kv.Value, (kv, environmentId) => new ProjectEnvironmentMapping(kv.Key, environmentId))
                .ToArray();
        }

        public async Task RemoveTenantVariablesForModifiedProject(ProjectId projectId, List<string> templateIdsBeforeModify, List<string> templateIdsAfterModify, List<string> libraryVariableSetIdsBeforeModify, List<string> libraryVariableSetIdsAfterModify, CancellationToken cancellationToken)
        {
            // Holds the template ids the project had before the change but not after.
            var removedTemplateIds = templateIdsBeforeModify.Except(templateIdsAfterModify).ToList();
            // Despite its name, this holds library variable set ids that were present before the
            // change and absent after it.
            var addedLibraryVariableSetIds = libraryVariableSetIdsBeforeModify.Except(libraryVariableSetIdsAfterModify).ToList();

            // With no dropped templates and no dropped library sets, no variable can have lost its
            // owner.
            if (!removedTemplateIds.Any() && !addedLibraryVariableSetIds.Any())
                return;

            await RemoveProjectOwnedTenantVariables(projectId, removedTemplateIds, cancellationToken);
            // The full after-change list is passed so the project still counts as a connection for
            // the library sets it keeps.
            await RemoveLibraryOwnedTenantVariables(projectId, libraryVariableSetIdsAfterModify, cancellationToken);
        }

        public async Task RemoveLibraryOwnedTenantVariablesForDeletedProject(ProjectId projectId, CancellationToken cancellationToken)
        {
            // An empty list means the deleted project contributes no library set connections, so
            // only other projects keep library-owned variables alive.
            await RemoveLibraryOwnedTenantVariables(projectId, new List<string>(), cancellationToken);
        }

        async Task RemoveProjectOwnedTenantVariables(ProjectId projectId, List<string> removedTemplateIds, CancellationToken cancellationToken)
        {
            // If removedTemplateIds is empty, Contains matches nothing and no variables are
            // removed.
            var existingVariables = await tenantVariableStore.Query()
                .Where(v => v.OwnerId.ToProjectId() == projectId && removedTemplateIds.Contains(v.VariableTemplateId))
                .ToListAsync(cancellationToken);

            await existingVariables.ToAsyncEnumerable()
                .DoAsync(async (t, ct) => await tenantVariableStore.Remove(t, ct, true), cancellationToken)
                .DoneAsync(cancellationToken);
        }

        async Task RemoveLibraryOwnedTenantVariables(ProjectId projectId, List<string> libraryVariableSetIdsAfterModify, CancellationToken cancellationToken)
        {
            // Only tenants linked to the project can hold variables affected by this change.
            var tenants = await tenantStore.Query()
                .Where(t => t.ProjectEnvironments.Any(pe => pe.ProjectId == projectId))
                .ToListAsync(cancellationToken);

            foreach (var tenant in tenants)
            {
                // Only library-owned variables are loaded here, so connections need only library
                // set keys and no project keys.
                var existingVariables = await tenantVariableStore.Query()
                    .Where(v => v.TenantId == tenant.Id.ToTenantId())
                    .Where(v => v.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet)
                    .ToArrayAsync(cancellationToken);

                if (existingVariables.Length == 0)
                    continue;

                // The modified project is left out of this set because its library sets come from
                // the list that is passed in, not from the stored project.
                var allProjectIds = tenant.GetProjectEnvironments().Keys
                    .Where(id => id != projectId)
                    .Select(id => id.Value)
                    .ToHashSet();

                var projects = await projectStore.TryGetManyAsync(allProjectIds, cancellationToken);
                var connections = new Dictionary<string, ReferenceCollection<DeploymentEnvironmentId>>();
                foreach (var project in projects)
                {
                    var includedLibraryVariableSetIds = project.IncludedLibraryVariableSetIds;
                    var environmentIds = tenant.GetProjectEnvironments()[project.Id.ToProjectId()];
                    foreach (var libraryVariableSetId in includedLibraryVariableSetIds)
                    {
                        if (connections.TryGetValue(libraryVariableSetId, out var environmentsForVariableId))
                        {
                            environmentsForVariableId.AddRange(environmentIds);
                        }
                        else
                        {
                            connections[libraryVariableSetId] = new ReferenceCollection<DeploymentEnvironmentId>(environmentIds);
                        }
                    }
                }

                // Each library set the project still includes gains the environments this tenant
                // links to the project, merged with those reached through other projects.
                foreach (var libraryVariableSetId in libraryVariableSetIdsAfterModify)
                {
                    var environmentIds = tenant.GetProjectEnvironments()[projectId];
                    if (connections.TryGetValue(libraryVariableSetId, out var environmentsForVariableId))
                    {
                        environmentsForVariableId.AddRange(environmentIds);
                    }
                    else
                    {
                        connections[libraryVariableSetId] = new ReferenceCollection<DeploymentEnvironmentId>(environmentIds);
                    }
                }

                // Each tenant is reconciled separately, against connections built from that
                // tenant's own links.
                await ReconcileVariables(connections, existingVariables, cancellationToken);
            }
        }
    }
}
