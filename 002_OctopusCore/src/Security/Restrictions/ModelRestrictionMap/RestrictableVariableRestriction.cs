/*
 * Decides whether a principal may view, create, update or delete a single variable, given the
 * scopes on that variable. Both the edit path (CanUpdate) and the view path (the nested filter's
 * ShouldInclude) ask the data provider to load lookup data for the variable's owner. GetScopes
 * then turns the variable's scope (project, environment, channel, machine, tenant, tenant tag)
 * into concrete projects, environments and tenants. HasAccessToAllPermutationsOfScopes then checks
 * every project × environment × tenant combination against the permission rules and stops at the
 * first veto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Variables = global::Octopus.Variables;

    /// <summary>
    /// Declares the permission pairs this restriction answers for, and the scoping each pair may
    /// carry: VariableEdit/View with project, tenant and environment scoping; the unscoped variants
    /// with project scoping only; and LibraryVariableSetEdit/View with tenant and environment
    /// scoping.
    /// </summary>
    [ApplicableSpacePermissions(Permission.VariableEdit, Permission.VariableView, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    [ApplicableSpacePermissions(Permission.VariableEditUnscoped, Permission.VariableViewUnscoped, PermissionScoping.Projects)]
    [ApplicableSpacePermissions(Permission.LibraryVariableSetEdit, Permission.LibraryVariableSetView, PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class RestrictableVariableRestriction : SpaceDocumentRestriction<RestrictableVariable>
    {
        /// <summary>
        /// Loads the per-owner lookup data (lifecycles, channels, environments, machines, tenant
        /// tags) that scope resolution needs; the same instance is handed to the view filter.
        /// </summary>
        private readonly VariableRestrictionDataProvider lookupDataProvider;

        public RestrictableVariableRestriction(VariableRestrictionDataProvider lookupDataProvider)
        {
            this.lookupDataProvider = lookupDataProvider;
        }

        /// <summary>
        /// A new filter object is built on each read of this property; it shares the data provider
        /// but keeps no other state.
        /// </summary>
        public override IRestrictionFilter<RestrictableVariable, ISpacePartitionPrincipal> CanViewFilters => new RestrictableVariableFilters(lookupDataProvider);

        public override RestrictionResult CanDelete(RestrictableVariable model, ISpacePartitionPrincipal principal, Octopus.Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            // Delete applies exactly the same scope-permutation check as update.
            return CanUpdate(model, principal, queryExecutor);
        }

        public override RestrictionResult CanUpdate(RestrictableVariable model, ISpacePartitionPrincipal principal, Octopus.Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            // The provider invokes one of four callbacks for model.OwnerId. Each callback resolves
            // scopes against its own lifecycle and environment sources and then checks every
            // permutation.
            return lookupDataProvider.UsingDataForVariable(model.OwnerId, queryExecutor,
                projectData =>
                {
                    (ReferenceCollection projects, HashSet<TenantId> tenantIds, bool isUnscoped, ReferenceCollection<DeploymentEnvironmentId> environments) =
                        GetScopes(model, projectData, projectData.Lifecycles, projectData.Project.LifecycleId, projectData.LifecycleEnvironments);
                    // For a project-owned variable, the owning project is the fallback project
                    // when the variable has no explicit project scope.
                    var projectId = projectData.Project.Id.ToProjectId();
                    return HasAccessToAllPermutationsOfScopes(projects, projectId, environments, tenantIds.ToList(),
                        scopes => GetRestrictionResultForEditingProjectVariables(principal, scopes, isUnscoped));
                },
                libraryVariableSetData =>
                {
                    (ReferenceCollection projects, HashSet<TenantId> tenantIds, bool isUnscoped, ReferenceCollection<DeploymentEnvironmentId> environments) =
                        GetScopes(model, libraryVariableSetData, new List<Lifecycle>(), null, new ReferenceCollection<DeploymentEnvironmentId>());
                    // Library variable sets have no owning project, so null is passed. With no
                    // lifecycles, channel scopes derive no environments and an unscoped variable
                    // gets an empty environment list.
                    return HasAccessToAllPermutationsOfScopes(projects, null, environments, tenantIds.ToList(),
                        scopes => GetRestrictionResultForEditingLibraryVariables(principal, scopes, isUnscoped));
                },
                deploymentData =>
                {
                    (ReferenceCollection projects, HashSet<TenantId> tenantIds, bool isUnscoped, ReferenceCollection<DeploymentEnvironmentId> environments) =
                        GetScopes(model, deploymentData, new List<LifecycleBase> { deploymentData.Lifecycle }, deploymentData.Lifecycle.Id, deploymentData.LifecycleEnvironments);
                    // A deployment supplies a single lifecycle, so channel scopes can only derive
                    // environments from that lifecycle, with its id as the fallback when a
                    // channel's lifecycle is not found.
                    return HasAccessToAllPermutationsOfScopes(projects, deploymentData.Deployment.ProjectId, environments, tenantIds.ToList(),
                        scopes => GetRestrictionResultForEditingProjectVariables(principal, scopes, isUnscoped));
                },
                runbookRunData =>
                {
                    (ReferenceCollection projects, HashSet<TenantId> tenantIds, bool isUnscoped, ReferenceCollection<DeploymentEnvironmentId> environments) =
                        GetScopes(model, runbookRunData, new List<Lifecycle>(), null, runbookRunData.Environments);
                    // A runbook run passes no lifecycles, so channel scopes derive nothing. Its
                    // own environment list is what an unscoped variable is checked against.
                    return HasAccessToAllPermutationsOfScopes(projects, runbookRunData.RunbookRun.ProjectId, environments, tenantIds.ToList(),
                        scopes => GetRestrictionResultForEditingProjectVariables(principal, scopes, isUnscoped));
                }
            );
        }

        /// <summary>
        /// Checks one (project, environment, tenant) permutation for editing a project variable;
        /// access is granted through either the unscoped or the scoped permission.
        /// </summary>
        private static RestrictionResult GetRestrictionResultForEditingProjectVariables(
            ISpacePartitionPrincipal principal,
            (ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId) scopes,
            bool isUnscoped)
        {
            // UnscopedResult is computed first and combined with ScopedResult through Or, so
            // either path can grant access to this permutation.
            return UnscopedResult().Or(ScopedResult);

            RestrictionResult ScopedResult()
            {
                var query = principal.When.Using(Permission.VariableEdit).ForProject(scopes.projectId);
                // A null environment or tenant comes from an empty scope dimension in the
                // permutation loop, and is then checked with the all-environments or all-tenants
                // form of the query.
                query = scopes.environmentId == null ? query.ForAllEnvironments() : query.ForEnvironment(scopes.environmentId);
                query = scopes.tenantId == null ? query.ForAllTenants() : query.ForTenant(scopes.tenantId);
                return query.GetAuthorizationResult().ToRestrictionResult(Permission.VariableEdit);
            }

            RestrictionResult UnscopedResult()
            {
                // VariableEditUnscoped only counts when the variable has no direct or
                // channel-derived environment scope; otherwise this path always vetoes and only
                // the scoped check can allow.
                if (!isUnscoped)
                    return RestrictionResult.Veto("Can't gain unscoped access to variables through an unscoped permission");

                return principal.When
                    .Using(Permission.VariableEditUnscoped)
                    .ForProject(scopes.projectId)
                    .GetAuthorizationResult()
                    .ToRestrictionResult(Permission.VariableEditUnscoped);
            }
        }

        /// <summary>
        /// Same shape as the project version, but for library variable sets: no project is part of
        /// the query, and LibraryVariableSetEdit is used for both paths.
        /// </summary>
        private static RestrictionResult GetRestrictionResultForEditingLibraryVariables(
            ISpacePartitionPrincipal principal,
            (ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId) scopes,
            bool isUnscoped)
        {
            return UnscopedResult().Or(ScopedResult);

            RestrictionResult ScopedResult()
            {
                // The query starts from the environment choice because library set permissions are
                // not tied to a project.
                var query = scopes.environmentId == null
                    ? principal.When.Using(Permission.LibraryVariableSetEdit).ForAllEnvironments()
                    : principal.When.Using(Permission.LibraryVariableSetEdit).ForEnvironment(scopes.environmentId);
                query = scopes.tenantId == null ? query.ForAllTenants() : query.ForTenant(scopes.tenantId);
                return query.GetAuthorizationResult().ToRestrictionResult(Permission.LibraryVariableSetEdit);
            }

            RestrictionResult UnscopedResult()
            {
                // An unscoped library variable can only be edited through LibraryVariableSetEdit
                // granted for all environments and all tenants.
                if (!isUnscoped)
                    return RestrictionResult.Veto("Can't gain unscoped access to variables through an unscoped permission");

                return principal.When
                    .Using(Permission.LibraryVariableSetEdit)
                    .ForAllEnvironments()
                    .ForAllTenants()
                    .GetAuthorizationResult()
                    .ToRestrictionResult(Permission.LibraryVariableSetEdit);
            }
        }

        public override RestrictionResult CanCreate(RestrictableVariable model, ISpacePartitionPrincipal principal, Octopus.Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            // Create uses the update rules, so adding a variable needs the same access as changing
            // one with those scopes.
            return CanUpdate(model, principal, queryExecutor);
        }

        /// <summary>
        /// Resolves a variable's scope into the sets used for the permutation check. Example: a
        /// variable scoped to channel C (whose lifecycle allows Dev and Test) and tenant T yields
        /// environments {Dev, Test}, tenants {T}, isUnscoped false.
        /// </summary>
        private static (ReferenceCollection projects, HashSet<TenantId> tenantIds, bool isUnscoped, ReferenceCollection<DeploymentEnvironmentId> environments)
            GetScopes(RestrictableVariable model, VariableLookupData variableSetData, IReadOnlyList<LifecycleBase> lifecycles, string lifecycleId,
                ReferenceCollection<DeploymentEnvironmentId> lifecycleEnvironments)
        {
            // TryGetValue leaves variableProject null when there is no project scope, so projects
            // is empty and the caller's fallback project applies.
            model.Scope.TryGetValue(Variables.ScopeField.Project, out var variableProject);
            var projects = variableProject != null ? new ReferenceCollection(variableProject) : new ReferenceCollection();

            model.Scope.TryGetValue(Variables.ScopeField.Environment, out var variableEnvironment);
            // Channel-derived environments are only looked up when the variable has no direct
            // environment scope; a direct environment scope always wins.
            var derivedEnvironmentIds = variableEnvironment.IsNullOrEmpty() ? DeriveEnvironmentsFromChannels(variableSetData.AllEnvironments, variableSetData.AllChannels, lifecycles, model.Scope, lifecycleId) : [];
            // Machine scopes add the machines' environments and tenants; the returned sets are
            // then extended with direct tenant scopes.
            var (directTenants, directEnvironments) = ResolveMachineScope(model.Scope, variableSetData);
            if (model.Scope.TryGetValue(Variables.ScopeField.Tenant, out var tenants) && !tenants.IsNullOrEmpty())
            {
                directTenants.AddRange(tenants.Select(x => x.ToTenantId()));
            }

            if (model.Scope.TryGetValue(Variables.ScopeField.TenantTag, out var tags) && !tags.IsNullOrEmpty())
            {
                // Each tenant tag is expanded to the tenants it resolves to, through the same
                // lookup data used for machine tags.
                directTenants.AddRange(tags.SelectMany(variableSetData.ResolveTenantsForTag));
            }
            // Machine-derived environments do not affect this flag; only direct or channel-derived
            // environments make the variable scoped.
            var isUnscoped = variableEnvironment.IsNullOrEmpty() && derivedEnvironmentIds.IsNullOrEmpty();
            var environments = DetermineEnvironments(isUnscoped, derivedEnvironmentIds, variableEnvironment, lifecycleEnvironments);

            // Machine environments are added even when the variable is unscoped, widening the set
            // checked by the permutation loop.
            environments = new ReferenceCollection<DeploymentEnvironmentId>(environments.Union(directEnvironments));
            return (projects, directTenants, isUnscoped, environments);
        }

        /// <summary>
        /// Turns channel scopes into environments by way of the channels' lifecycles. Returns an
        /// empty array when there is no channel scope or no lifecycle matches.
        /// </summary>
        private static DeploymentEnvironmentId[] DeriveEnvironmentsFromChannels(IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments, IReadOnlyList<Channel> allChannels, IEnumerable<LifecycleBase> lifecycles, Variables.ScopeSpecification variableScope, string lifecycleId)
        {
            variableScope.TryGetValue(Variables.ScopeField.Channel, out var variableChannels);

            if (variableChannels != null && variableChannels.Count > 0)
            {
                // Each scoped channel maps to the lifecycle it names. If that name or id matches
                // no supplied lifecycle, the project's lifecycleId is used instead. The ids are
                // then de-duplicated with ordinal comparison.
                var scopedLifecycleIds = allChannels
                    .Where(c => variableChannels.Contains(c.Id))
                    .Select(c => TryResolveLifecycle(c.LifecycleId)?.Id ?? lifecycleId)
                    .Distinct(StringComparer.Ordinal);

                // A normal Lifecycle contributes its allowed environments out of allEnvironments.
                // An ephemeral one contributes only its parent environment, and any other
                // lifecycle type contributes none.
                return
                [
                    .. lifecycles
                        .Where(l => scopedLifecycleIds.Contains(l.Id))
                        .SelectMany(l => l switch
                        {
                            Lifecycle lifecycle => lifecycle.GetAllowedEnvironments(allEnvironments),
                            EphemeralEnvironmentLifecycle ephemeralLifecycle => [ephemeralLifecycle.ParentEnvironmentId],
                            _ => [],
                        })
                        .Distinct()
                ];
            }

            return [];

            // Matches by IsMatch, so a channel may refer to its lifecycle by either id or name.
            LifecycleBase TryResolveLifecycle(LifecycleIdOrName idOrName)
            {
                return lifecycles.FirstOrDefault(l => l.IsMatch(idOrName));
            }
        }

        /// <summary>
        /// Expands machine scopes into the machines' environments and tenants. Machine ids that the
        /// lookup cannot find are skipped, not treated as errors.
        /// </summary>
        private static (HashSet<TenantId> matchedTenants, HashSet<DeploymentEnvironmentId> matchedEnvironments) ResolveMachineScope(Variables.ScopeSpecification variableScope, VariableLookupData lookupData)
        {
            var tenantIds = new HashSet<TenantId>();
            var environmentIds = new HashSet<DeploymentEnvironmentId>();

            if (variableScope.TryGetValue(Variables.ScopeField.Machine, out var machineIds))
            {
                foreach (var machineId in machineIds)
                {
                    var machine = lookupData.GetMachineById(machineId);
                    if (machine != null)
                    {
                        environmentIds.AddRange(machine.EnvironmentIds);

                        // Tenant ids and tenant tags are both optional on a machine; tags are
                        // expanded to tenants so that both end up in one set.
                        if (!machine.TenantIds.IsNullOrEmpty())
                            tenantIds.AddRange(machine.TenantIds);

                        if (!machine.TenantTags.IsNullOrEmpty())
                            tenantIds.AddRange(machine.TenantTags.SelectMany(lookupData.ResolveTenantsForTag));
                    }
                }
            }

            return (tenantIds, environmentIds);
        }


        /// <summary>
        /// Chooses the environment list to test. Unscoped variables use the supplied lifecycle or
        /// run environments, or an empty list if null. Scoped ones use direct environment ids when
        /// present, otherwise the channel-derived ones.
        /// </summary>
        private static ReferenceCollection<DeploymentEnvironmentId> DetermineEnvironments(
            bool isUnscoped, DeploymentEnvironmentId[] derivedEnvironmentIds, Variables.ScopeValue directEnvironmentIds,
            ReferenceCollection<DeploymentEnvironmentId> projectGroupEnvironments)
        {
            if (isUnscoped)
            {
                // At this point don't actually need to worry what the environments are since we already know that we have unscoped variable access for this project.
                return projectGroupEnvironments ?? new ReferenceCollection<DeploymentEnvironmentId>();
            }

            var environments = !directEnvironmentIds.IsNullOrEmpty() ?
                directEnvironmentIds.Select(x => x.ToDeploymentEnvironmentId()).ToArray() :
                derivedEnvironmentIds;

            return new ReferenceCollection<DeploymentEnvironmentId>(environments);
        }

        // Returns RestrictionResult.Allow() if the principal has access to all permutations of the scopes.
        // This is generating through all possible scopes so that we can be sure that the principal has access to delete or edit the variable
        // through all deployment paths. If you only have access to some of the scopes, then you would not have been able to add a new scope
        // that would allow you to delete or edit the variable through other paths.
        private static RestrictionResult HasAccessToAllPermutationsOfScopes(
            ReferenceCollection projects,
            ProjectId projectId,
            ReferenceCollection<DeploymentEnvironmentId> environments,
            List<TenantId> tenantsIds,
            Func<(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId), RestrictionResult> getResultForEachPermutation)
        {
            // When the variable names no project, the owner's project id is used as the only
            // project; for a library variable set that value is null.
            var allProjectIds = projects.DefaultIfEmpty(projectId?.Value).Select(p => p.ToProjectId());
            foreach (var projectToTest in allProjectIds)
            {
                // DefaultIfEmpty turns an empty environment or tenant list into a single null
                // entry. The per-permutation check then treats that entry as all environments or
                // all tenants. Example: 2 projects, 3 environments and no tenants give 2 × 3 × 1 =
                // 6 checks.
                foreach (var environmentToTest in environments.DefaultIfEmpty())
                {
                    foreach (var tenantToTest in tenantsIds.DefaultIfEmpty())
                    {
                        var authResult = getResultForEachPermutation((projectToTest, environmentToTest, tenantToTest));
                        // The first vetoed permutation is returned as it is, so its reason reaches
                        // the caller and the remaining permutations are not checked.
                        if (authResult.IsVetoed)
                            return authResult;
                    }
                }
            }

            // Allow is only reached when no permutation was vetoed.
            return RestrictionResult.Allow();
        }

        /// <summary>
        /// View-side counterpart of the edit checks, using the same scope resolution with the View
        /// permissions in place of the Edit ones.
        /// </summary>
        private class RestrictableVariableFilters : ISpacePartitionRestrictionFilter<RestrictableVariable>
        {
            private readonly VariableRestrictionDataProvider lookupDataProvider;

            public RestrictableVariableFilters(VariableRestrictionDataProvider lookupDataProvider)
            {
                this.lookupDataProvider = lookupDataProvider;
            }

            public Expression<Func<RestrictableVariable, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, Octopus.Core.RelationalStorage.IQueryFactory queryFactory)
            {
                // Callers must filter these models one at a time through ShouldInclude; no query
                // expression exists for them.
                throw new NotImplementedException("RestrictableVariable is an in-memory only model, so we should never try to build expression filters for it.");
            }

            public RestrictionResult ShouldInclude(RestrictableVariable model, ISpacePartitionPrincipal principal, Octopus.Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
            {
                // The four owner callbacks resolve scopes exactly as in CanUpdate; only the
                // per-permutation check differs.
                return lookupDataProvider.UsingDataForVariable(model.OwnerId, queryExecutor,
                    projectData =>
                    {
                        // Project-owned variable: the project's lifecycles and lifecycle
                        // environments feed channel derivation and the unscoped environment list.
                        var (projects, tenantIds, isUnscoped, environments) = GetScopes(model, projectData, projectData.Lifecycles, projectData.Project.LifecycleId, projectData.LifecycleEnvironments);
                        var projectId = projectData.Project.Id.ToProjectId();
                        return HasAccessToAllPermutationsOfScopes(projects, projectId, environments, tenantIds.ToList(),
                            scopes => GetRestrictionResultForViewingProjectVariables(principal, scopes, isUnscoped));
                    },
                    libraryVariableSetData =>
                    {
                        // Library variable set: no lifecycles and no project, so only direct or
                        // machine environments and tenants take part.
                        var (projects, tenantIds, isUnscoped, environments) = GetScopes(model, libraryVariableSetData, new List<Lifecycle>(), null, new ReferenceCollection<DeploymentEnvironmentId>());
                        return HasAccessToAllPermutationsOfScopes(projects, null, environments, tenantIds.ToList(),
                            scopes => GetRestrictionResultForViewingLibraryVariables(principal, scopes, isUnscoped));
                    },
                    deploymentData =>
                    {
                        // Deployment: its single lifecycle is both the lifecycle list and the
                        // fallback lifecycle id.
                        var (projects, tenantIds, isUnscoped, environments) = GetScopes(model, deploymentData, new List<LifecycleBase> { deploymentData.Lifecycle }, deploymentData.Lifecycle.Id, deploymentData.LifecycleEnvironments);
                        return HasAccessToAllPermutationsOfScopes(projects, deploymentData.Deployment.ProjectId, environments, tenantIds.ToList(),
                            scopes => GetRestrictionResultForViewingProjectVariables(principal, scopes, isUnscoped));
                    },
                    runbookRunData =>
                    {
                        // Runbook run: no lifecycles, and the run's environments are used when the
                        // variable is unscoped.
                        var (projects, tenantIds, isUnscoped, environments) = GetScopes(model, runbookRunData, new List<Lifecycle>(), null, runbookRunData.Environments);
                        return HasAccessToAllPermutationsOfScopes(projects, runbookRunData.RunbookRun.ProjectId, environments, tenantIds.ToList(),
                            scopes => GetRestrictionResultForViewingProjectVariables(principal, scopes, isUnscoped));
                    }
                );
            }

            /// <summary>
            /// Checks one permutation for viewing a project variable, through either
            /// VariableViewUnscoped or the scoped VariableView.
            /// </summary>
            private static RestrictionResult GetRestrictionResultForViewingProjectVariables(
                ISpacePartitionPrincipal principal,
                (ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId) scopes,
                bool isUnscoped)
            {
                return UnscopedResult().Or(ScopedResult);

                RestrictionResult ScopedResult()
                {
                    var query = principal.When.Using(Permission.VariableView).ForProject(scopes.projectId);
                    // Null environment or tenant, which comes from an empty scope dimension, is
                    // checked in the all-environments or all-tenants form.
                    query = scopes.environmentId == null ? query.ForAllEnvironments() : query.ForEnvironment(scopes.environmentId);
                    query = scopes.tenantId == null ? query.ForAllTenants() : query.ForTenant(scopes.tenantId);
                    return query.GetAuthorizationResult().ToRestrictionResult(Permission.VariableView);
                }

                RestrictionResult UnscopedResult()
                {
                    // VariableViewUnscoped only helps when the variable has neither direct nor
                    // channel-derived environments.
                    if (!isUnscoped)
                        return RestrictionResult.Veto("Can't gain unscoped access to variables through an unscoped permission");

                    return principal.When
                        .Using(Permission.VariableViewUnscoped)
                        .ForProject(scopes.projectId)
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.VariableViewUnscoped);
                }
            }

            /// <summary>
            /// Checks one permutation for viewing a library set variable; both paths use
            /// LibraryVariableSetView and no project.
            /// </summary>
            private static RestrictionResult GetRestrictionResultForViewingLibraryVariables(
                ISpacePartitionPrincipal principal,
                (ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId) scopes,
                bool isUnscoped)
            {
                return UnscopedResult().Or(ScopedResult);

                RestrictionResult ScopedResult()
                {
                    var query = scopes.environmentId == null
                        ? principal.When.Using(Permission.LibraryVariableSetView).ForAllEnvironments()
                        : principal.When.Using(Permission.LibraryVariableSetView).ForEnvironment(scopes.environmentId);
                    // A tenant in the permutation narrows the query; a null tenant asks for all
                    // tenants.
                    query = scopes.tenantId == null ? query.ForAllTenants() : query.ForTenant(scopes.tenantId);
                    return query.GetAuthorizationResult().ToRestrictionResult(Permission.LibraryVariableSetView);
                }

                RestrictionResult UnscopedResult()
                {
                    // A scoped library variable can only be seen through the scoped check below.
                    if (!isUnscoped)
                        return RestrictionResult.Veto("Can't gain unscoped access to variables through an unscoped permission");

                    // Unlike the edit check, which asks for all environments and tenants, viewing
                    // an unscoped library variable uses the any-environment and any-tenant forms
                    // of the query.
                    return principal.When
                        .Using(Permission.LibraryVariableSetView)
                        .ForAnyEnvironment()
                        .ForAnyTenant()
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.LibraryVariableSetView);
                }
            }
        }
    }
}
