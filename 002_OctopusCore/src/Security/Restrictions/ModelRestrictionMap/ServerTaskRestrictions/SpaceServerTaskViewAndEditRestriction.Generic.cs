/*
 * Decides whether a principal may view, edit or cancel server tasks inside a space partition. The
 * constructor hands the base class the conventional rules: TaskView to view, TaskEdit to edit, no
 * check on create or delete, all scoped by the task's project, environment and tenant. The view
 * filter wraps the base filter to keep import/export tasks away from anyone lacking the space
 * manager role or system runner status, and vetoes bulk deployment tasks. CanUpdate compares the
 * incoming task with its stored copy. A move into a cancelling or cancelled state goes to per-type
 * cancel checks, which turn the task's machines and target roles into environment and tenant sets
 * and allow the cancel if any combination of those scopes is authorized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.Upgrade;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    /// <summary>
    /// Declares the three task permissions this restriction answers for, and that they may be
    /// scoped by projects, tenants and environments.
    /// </summary>
    [ApplicableSpacePermissions(
        Permission.TaskView,
        Permission.TaskEdit,
        Permission.TaskCancel,
        PermissionScoping.Projects
        | PermissionScoping.Tenants
        | PermissionScoping.Environments)]
    public class SpaceServerTaskViewAndEditRestriction<TServerTask> : SpacePartitionConventionalRestriction<TServerTask, string>
        where TServerTask : ServerTask
    {
        private readonly IServerTaskRegistrations serverTaskRegistrations;
        /// <summary>
        /// Also passed to the base class, but kept here so CanUpdate can load the stored version of
        /// the task being changed.
        /// </summary>
        private readonly UnmodifiedDataProvider<TServerTask, string> unmodifiedDataProvider;

        /// <summary>
        /// Read only to expand machine tenant tags into tenant ids when a cancel check translates
        /// machines or target roles.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        /// <summary>
        /// Read with all permissions and a full table cache, so a machine's environments and
        /// tenants are found even if the acting principal cannot see that machine.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public SpaceServerTaskViewAndEditRestriction(
            RestrictionExpression restrictionExpression,
            ModelAuthorizer modelAuthorizer,
            IServerTaskRegistrations serverTaskRegistrations,
            UnmodifiedDataProvider<TServerTask, string> unmodifiedDataProvider,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore) :
            base(restrictionExpression, modelAuthorizer, unmodifiedDataProvider)
        {
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.unmodifiedDataProvider = unmodifiedDataProvider;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;

            // The scoping selectors tell the base class which task properties to match against the
            // principal's scoped grants, for example a task with project P1 and environment E1
            // needs TaskView granted for P1 and E1.
            ConfigurePermissions(
                conventions => conventions.View(Permission.TaskView)
                    .Edit(Permission.TaskEdit)
                    .CreateIsUnrestricted()
                    .DeleteIsUnrestricted(),
                scoping => scoping
                    .Project(t => t.ProjectId)
                    .Environment(t => t.EnvironmentId)
                    .Tenant(t => t.TenantId));
        }

        /// <summary>
        /// Wraps the base view filter. The query path (expression filter) and the single-model path
        /// (ShouldInclude) each apply the import/export rule separately, so a change to that rule
        /// must be made in both.
        /// </summary>
        private class SpaceServerTaskPermissionRequiredCanViewFilters : ISpacePartitionRestrictionFilter<TServerTask>
        {
            private readonly IRestrictionFilter<TServerTask, ISpacePartitionPrincipal> baseImplementation;

            public SpaceServerTaskPermissionRequiredCanViewFilters(
                IRestrictionFilter<TServerTask, ISpacePartitionPrincipal> baseImplementation)
            {
                this.baseImplementation = baseImplementation;
            }

            public Expression<Func<TServerTask, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // The base expression carries the project, environment and tenant scoping. The
                // name condition is ANDed onto it, so a task must pass both to be returned.
                var expression = baseImplementation.CreateExpressionFilterConditionFor(principal, queryFactory);
                if (!HasPermissionsToImportExportTasks(principal))
                {
                    // These two names must match IsImportExportTask, which the single-model path
                    // uses.
                    Expression<Func<TServerTask, bool>> notImportExportFilter = st => 
                        !new[] { "ImportProjects", "ExportProjects" }.Contains(st.Name);
                    return expression.CombineWithAnd(notImportExportFilter);
                }
                
                return expression;
            }

            public RestrictionResult ShouldInclude(
                TServerTask model,
                ISpacePartitionPrincipal principal,
                IOctopusQueryExecutor queryExecutor)
            {
                // Import/export tasks skip the base scoping entirely. A space manager or system
                // runner is allowed whatever the task's project, and anyone else is vetoed with a
                // message rather than a missing permission.
                if (IsImportExportTask(model))
                {
                    if (!HasPermissionsToImportExportTasks(principal))
                    {
                        return RestrictionResult.Veto("Only Space Managers can access Import/Export tasks");
                    }
                    
                    return RestrictionResult.Allow();
                }

                // Every principal is vetoed here for bulk deployment tasks, reported as missing
                // TaskView, before the base check runs.
                if (model.Name == "BulkDeployment")
                {
                    return RestrictionResult.Veto(Permission.TaskView);
                }
                
                return baseImplementation.ShouldInclude(model, principal, queryExecutor);
            }
        }

        /// <summary>
        /// Builds a new wrapper around base.CanViewFilters on every access.
        /// </summary>
        public override IRestrictionFilter<TServerTask, ISpacePartitionPrincipal> CanViewFilters => new SpaceServerTaskPermissionRequiredCanViewFilters(base.CanViewFilters);

        public override RestrictionResult CanUpdate(TServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The state change decides the path, not the new state alone. Stored Executing to
            // incoming Cancelling runs the cancel check, and Cancelling to Canceled does too.
            // Canceled to Canceled falls through to the edit checks.
            var storedModel = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            if (model.State != storedModel.State && (model.State == ServerTaskState.Cancelling || model.State == ServerTaskState.Canceled))
                return CanCancelTask(model, principal, queryExecutor);

            // Returns null to mean "no type-specific objection", which lets the ?? below fall
            // through to the base edit convention.
            RestrictionResult GetResultOnServerTaskType()
            {
                switch (model.Name)
                {
                    case "Deploy":
                        // Editing a deploy task needs DeploymentCreate in the task's own project,
                        // environment and tenant scope.
                        return CheckPermissions(Permission.DeploymentCreate);
                    case "RunbookRun":
                        return CheckPermissions(Permission.RunbookRunCreate);
                    case "BulkDeployment":
                        return RestrictionResult.Veto(Permission.DeploymentCreate);
                    default:
                        return null;
                }
            }

            RestrictionResult CheckPermissions(Permission permissionRequired)
            {
                var builder = principal
                    .When
                    .Using(permissionRequired)
                    .ForProject(model.ProjectId)
                    .ForEnvironment(model.EnvironmentId);
                // A task without a tenant is checked with ForAnyTenant instead of a specific
                // tenant.
                builder = model.TenantId != null ? builder.ForTenant(model.TenantId) : builder.ForAnyTenant();
                var authResult = builder.GetAuthorizationResult();

                // An authorized result becomes null rather than Allow, so the base check still
                // runs afterwards.
                return authResult.IsAuthorized ? null : RestrictionResult.Veto(permissionRequired, authResult.HelpText);
            }
            
            // Because an authorized type check yields null, a Deploy task needs both
            // DeploymentCreate and the base TaskEdit check to pass. A bulk deployment is vetoed
            // without reaching the base.
            return GetResultOnServerTaskType() ?? base.CanUpdate(model, principal, queryExecutor);
        }

        /// <summary>
        /// Dispatches on the task name. For the machine-based types, the arguments come from the
        /// task registrations and are cast to the type that name implies, so a mismatched argument
        /// type throws InvalidCastException.
        /// </summary>
        private RestrictionResult CanCancelTask(
            ServerTask model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            switch (model.Name)
            {
                case "Health":
                    var healthCheckArgs = (HealthCheckTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
                    return CanCancelHealthCheckTask(principal, queryExecutor, healthCheckArgs);
                case "Upgrade":
                    var upgradeArgs = (UpgradeTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
                    return CanCancelUpgradeTask(principal, queryExecutor, upgradeArgs);
                case "UpdateCalamari":
                    var upgradeCalamariArgs = (UpdateCalamariTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
                    return CanCancelUpdateCalamariTask(principal, queryExecutor, upgradeCalamariArgs);
                case "AdHocScript":
                    var adHocScriptArgs = (ScriptTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
                    return CanCancelAdHocScriptTask(principal, queryExecutor, adHocScriptArgs);
                case "Deploy":
                case "RunbookRun":
                    return CanCancelDeploymentTask(principal, model);
                case "BulkDeployment":
                    return RestrictionResult.Veto(Permission.TaskCancel);
                default:
                    // Any other task type only needs TaskCancel at any scope.
                    return principal.When.Using(Permission.TaskCancel).ForAnyScope().GetAuthorizationResult().ToRestrictionResult(Permission.TaskCancel);
            }
        }

        /// <summary>
        /// Scope is the union of environments and tenants from the listed machines, from machines
        /// matching the target roles, and from the script's explicit environment and tenant lists,
        /// with duplicates removed.
        /// </summary>
        private RestrictionResult CanCancelAdHocScriptTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            ScriptTaskArguments adHocScriptArgs)
        {
            var (machineEnvs, machineTenants) = TranslateMachineIds(queryExecutor, adHocScriptArgs.MachineIds);
            var (roleEnvs, roleTenants) = TranslateTargetRoles(queryExecutor, adHocScriptArgs.TargetRoles);

            var environmentIds = machineEnvs.Concat(roleEnvs).Concat(adHocScriptArgs.EnvironmentIds).Distinct();
            var tenantIds = machineTenants.Concat(roleTenants).Concat(adHocScriptArgs.TenantIds).Distinct();

            // With no machines and no roles, the script is described only by its explicit lists,
            // so TaskCancel alone is enough. Once machines are involved, MachineEdit is required
            // as well.
            if (!adHocScriptArgs.MachineIds.Any() && !adHocScriptArgs.TargetRoles.Any())
                return HasTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);

            return HasMachineEditAndTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);
        }

        /// <summary>
        /// With no machine ids the translation returns empty sets, so the permutations collapse to
        /// one any-environment, any-tenant TaskCancel check.
        /// </summary>
        private RestrictionResult CanCancelUpdateCalamariTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            UpdateCalamariTaskArguments upgradeCalamariArgs)
        {
            var (environmentIds, tenantIds) = TranslateMachineIds(queryExecutor, upgradeCalamariArgs.MachineIds);

            if (!upgradeCalamariArgs.MachineIds.Any())
                return HasTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);
            
            return HasMachineEditAndTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);
        }

        /// <summary>
        /// Same shape as the Calamari update check: with no machines only TaskCancel is needed,
        /// otherwise MachineEdit too.
        /// </summary>
        private RestrictionResult CanCancelUpgradeTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            UpgradeTaskArguments upgradeArgs)
        {
            var (environmentIds, tenantIds) = TranslateMachineIds(queryExecutor, upgradeArgs.MachineIds);

            if (!upgradeArgs.MachineIds.Any())
                return HasTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);
            
            return HasMachineEditAndTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);
        }

        /// <summary>
        /// Health checks always need MachineEdit as well. With no machine ids, that means a single
        /// check at any environment and any tenant.
        /// </summary>
        private RestrictionResult CanCancelHealthCheckTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            HealthCheckTaskArguments healthCheckArgs)
        {
            var (environmentIds, tenantIds) = TranslateMachineIds(queryExecutor, healthCheckArgs.MachineIds);

            return HasMachineEditAndTaskCancelInAnyPermutation(principal, environmentIds, tenantIds);
        }

        /// <summary>
        /// Evaluates TaskCancel for any project in each environment×tenant combination, and
        /// combines the results with AnyAreAllowed.
        /// </summary>
        private RestrictionResult HasTaskCancelInAnyPermutation(
            ISpacePartitionPrincipal principal,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId> tenantIds)
        {
            return
                ForEachScopePermutation(environmentIds, tenantIds)
                    .Select(applyScope =>
                        applyScope(principal.When.Using(Permission.TaskCancel).ForAnyProject())
                            .GetAuthorizationResult()
                            .ToRestrictionResult(Permission.TaskCancel)
                    )
                    .AnyAreAllowed();
        }

        private RestrictionResult HasMachineEditAndTaskCancelInAnyPermutation(
            ISpacePartitionPrincipal principal,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId> tenantIds)
        {
            return
                ForEachScopePermutation(environmentIds, tenantIds)
                    .Select(applyScope =>
                    {
                        // Both permissions are judged within the same combination. MachineEdit
                        // gets no project scope, while TaskCancel adds ForAnyProject.
                        var machineEditResult = applyScope(principal.When.Using(Permission.MachineEdit))
                            .GetAuthorizationResult()
                            .ToRestrictionResult(Permission.MachineEdit);

                        var taskCancelResult = applyScope(principal.When.Using(Permission.TaskCancel).ForAnyProject())
                            .GetAuthorizationResult()
                            .ToRestrictionResult(Permission.TaskCancel);
                        
                        // A combination only counts if both results allow it. Holding MachineEdit
                        // in E1 and TaskCancel in E2 does not satisfy either combination.
                        return machineEditResult.And(taskCancelResult);
                    })
                    .AnyAreAllowed();
        }

        /// <summary>
        /// Yields one scope function per environment×tenant pair, and an empty side becomes its
        /// any-scope builder. For example, environments {E1,E2} with tenants {T1} yield (E1,T1) and
        /// (E2,T1). Empty environments and tenants yield a single (any, any).
        /// </summary>
        private IEnumerable<Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>> ForEachScopePermutation(
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId> tenantIds)
        {
            // Materialized once because the inner loop re-enumerates tenants for every
            // environment, and TranslateTargetRoles hands over a lazy sequence that resolves
            // tenant tags.
            var tenantsArray = tenantIds.ToArray();
            // Null tenant ids are dropped before pairing. If only nulls remain, the tenant side
            // falls back to ForAnyTenant.
            foreach (var applyEnvironmentScope in environmentIds
                .Select(environmentId => (Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>) (b => b.ForEnvironment(environmentId)))
                .DefaultIfEmpty(b => b.ForAnyEnvironment()))
                foreach (var applyTenantScope in tenantsArray
                        .Where(x => x != null)
                        .Select(tenantId => (Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>) (b => b.ForTenant(tenantId)))
                        .DefaultIfEmpty(b => b.ForAnyTenant()))
                    yield return (b) => applyEnvironmentScope(applyTenantScope(b));
        }

        /// <summary>
        /// Deploy and runbook cancels are checked against the task's own project and environment,
        /// with the tenant handled as in CheckPermissions.
        /// </summary>
        private static RestrictionResult CanCancelDeploymentTask(ISpacePartitionPrincipal principal, ServerTask model)
        {
            PermissionsQueryBuilderWithScope ApplyTenantScope(PermissionsScopeQueryBuilder builder) =>
                model.TenantId != null ? builder.ForTenant(model.TenantId) : builder.ForAnyTenant();

            return ApplyTenantScope(principal.When.Using(Permission.TaskCancel)
                    .ForProject(model.ProjectId)
                    .ForEnvironment(model.EnvironmentId))
                .GetAuthorizationResult().ToRestrictionResult(Permission.TaskCancel);
        }

        /// <summary>
        /// Maps machine ids to the environments and tenants those machines belong to. Tenant tags
        /// are expanded into tenant ids, and HashSets collapse repeats across machines.
        /// </summary>
        private (IEnumerable<DeploymentEnvironmentId> environmentIds, IEnumerable<TenantId> tenantIds) TranslateMachineIds(
            IOctopusQueryExecutor queryExecutor,
            ReferenceCollection machineIds)
        {
            if (machineIds.None())
            {
                return (Enumerable.Empty<DeploymentEnvironmentId>(), Enumerable.Empty<TenantId>());
            }
            
            // The whole tenant table is loaded whenever any machine id is present, even if no
            // machine has tenant tags.
            var tenantList = tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext).AsUserWithAllPermissions().WithFullTableCache().Query().ToList();

            // This turns the list of tenants into a set of functions that map tenant tag names -> candidate tenants (i.e. tenants having those tags)
            var tenantTagResolver = new TenantTagResolver(tenantList);
            // Wrapped in a delegate so it can be memoized: a tag shared by many machines is
            // resolved once.
            var tenantTagResolveFunc = (string tenantTagId) =>
                tenantTagResolver.Resolve(tenantTagId);

            // Memoize the above, so the the computation only happens once across all machines below
            var memoizedTenantTagResolveFunc = tenantTagResolveFunc.Memoize();

            // Indexed by machine Id so each lookup is direct. ToDictionary throws if two targets
            // share an Id.
            var machineDataListProvider = new Lazy<Dictionary<string, DeploymentTarget>>(() =>
                deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext).AsUserWithAllPermissions()
                    .WithFullTableCache()
                    .Query()
                    .ToList()
                    .ToDictionary(m => m.Id, m => m));

            var environmentIds = new HashSet<DeploymentEnvironmentId>();
            var tenantIds = new HashSet<TenantId>();

            foreach (var machineId in machineIds)
            {
                // Unknown machine ids are skipped. If none are found, both sets stay empty, and
                // the callers' permutation shrinks to a single any-scope check.
                if (!machineDataListProvider.Value.TryGetValue(machineId, out var machineData))
                    continue;

                environmentIds.AddRange(machineData.EnvironmentIds);

                if (!machineData.TenantIds.IsNullOrEmpty())
                    tenantIds.AddRange(machineData.TenantIds);

                // A machine may carry explicit tenants, tenant tags, both or neither. Tags add
                // every tenant the resolver matches.
                if (!machineData.TenantTags.IsNullOrEmpty())
                    tenantIds.AddRange(machineData.TenantTags.SelectMany(memoizedTenantTagResolveFunc));
            }

            return (environmentIds, tenantIds);
        }

        /// <summary>
        /// Selects every deployment target that AppliesToRoles matches, then gathers their
        /// environments and tenants.
        /// </summary>
        private (IEnumerable<DeploymentEnvironmentId>, IEnumerable<TenantId> ) TranslateTargetRoles(
            IOctopusQueryExecutor queryExecutor,
            ReferenceCollection targetRoleIds)
        {
            if (targetRoleIds.None())
            {
                return (Enumerable.Empty<DeploymentEnvironmentId>(), Enumerable.Empty<TenantId>());
            }

            var targetRoles = new ReferenceCollection(targetRoleIds);

            // The full target table is filtered in memory, so every target is checked against the
            // roles.
            var machines = deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext).AsUserWithAllPermissions().WithFullTableCache().Query().ToList()
                .Where(m => m.AppliesToRoles(targetRoles)).ToArray();

            // Environments are materialised here. Tenant ids, with tenant tags expanded to their
            // tenants, are left lazy and may contain duplicates until the caller's Distinct.
            var tenantTagResolver = new TenantTagResolver(tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext).AsUserWithAllPermissions().WithFullTableCache().Query().ToList());
            // Unlike TranslateMachineIds, these sequences are not deduplicated here. The tenant
            // sequence resolves tags each time it is enumerated.
            return (
                machines.SelectMany(m => m.EnvironmentIds).ToArray(),
                machines.SelectMany(m => m.TenantIds).Concat(machines.SelectMany(m => m.TenantTags).SelectMany(tenantTagResolver.Resolve))
            );
        }

        private static bool IsImportExportTask(ServerTask model)
        {
            // Must list the same names as the expression filter in the view wrapper.
            return model.Name == "ImportProjects" || model.Name == "ExportProjects";
        }

        private static bool HasPermissionsToImportExportTasks(ISpacePartitionPrincipal principal)
        {
            // Matches the role by its literal id. A system runner principal counts as well, when
            // its authorization result is authorized.
            return principal.IsInRole("userroles-spacemanager") || principal.IsSystemRunner().IsAuthorized;
        }
    }
}
