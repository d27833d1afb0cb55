/*
 * Decides whether a principal may view, edit or cancel a server task within a space. The
 * constructor sets the conventional rules: viewing needs TaskView and editing needs TaskEdit, each
 * scoped by the task's project, environment and tenant, while create and delete are not restricted
 * here. CanUpdate compares the incoming task with its stored copy, sends a move into a cancel
 * state to the cancel checks, and otherwise adds per-name checks before the conventional edit
 * rule. Cancel checks for machine-related tasks turn machine ids and target roles into
 * environments and tenants, then test every environment/tenant pairing. A nested view filter wraps
 * the base one to keep import/export tasks to space managers or the system runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    /// <summary>
    /// TaskCancel is listed with view and edit because CanUpdate checks it when a task is being
    /// cancelled. Scoping by environments, projects and tenants matches the scope selectors set up
    /// in the constructor.
    /// </summary>
    [ApplicableSpacePermissions(Permission.TaskView,
        Permission.TaskEdit,
        Permission.TaskCancel,
        PermissionScoping.Environments | PermissionScoping.Projects | PermissionScoping.Tenants)]
    public class SpaceServerTaskViewAndEditRestriction : SpacePartitionConventionalRestriction<ServerTask, string>
    {
        readonly IServerTaskRegistrations serverTaskRegistrations;
        /// <summary>
        /// The base class also receives this provider, but a copy is kept here because CanUpdate
        /// needs the stored task state to tell a cancel apart from an ordinary edit.
        /// </summary>
        readonly UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public SpaceServerTaskViewAndEditRestriction(
            RestrictionExpression restrictionExpression,
            ModelAuthorizer modelAuthorizer,
            IServerTaskRegistrations serverTaskRegistrations,
            UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore) : base(restrictionExpression,
            modelAuthorizer, unmodifiedDataProvider)
        {
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.unmodifiedDataProvider = unmodifiedDataProvider;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            // The scope selectors read the task's own ProjectId, EnvironmentId and TenantId, so
            // these conventional checks only ever look at the task's own scope.
            ConfigurePermissions(
                conventions => conventions
                    .View(Permission.TaskView)
                    .Edit(Permission.TaskEdit)
                    .CreateIsUnrestricted()
                    .DeleteIsUnrestricted(),
                scoping => scoping
                    .Project(t => t.ProjectId)
                    .Environment(t => t.EnvironmentId)
                    .Tenant(t => t.TenantId));
        }

        /// <summary>
        /// A new wrapper around the base filter is built on each read of this property, so any
        /// change to the base filters still shows up through it.
        /// </summary>
        public override IRestrictionFilter<ServerTask, ISpacePartitionPrincipal> CanViewFilters => new SpaceServerTaskPermissionRequiredCanViewFilters(
            base.CanViewFilters);

        public override RestrictionResult CanUpdate(ServerTask model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // The local function returns null when the permission is granted, so the caller falls
            // through to the base edit check. A task with no TenantId is checked against any
            // tenant rather than a particular one.
            RestrictionResult CanVeto(Permission permissionRequired)
            {
                var query = principal.When.Using(permissionRequired)
                    .ForProject(model.ProjectId)
                    .ForEnvironment(model.EnvironmentId);

                query = model.TenantId != null ? query.ForTenant(model.TenantId) : query.ForAnyTenant();

                var result = query.GetAuthorizationResult();

                return !result.IsAuthorized ? RestrictionResult.Veto(permissionRequired, result.HelpText) : null;
            }

            // The unmodified data is the task as currently stored, before this update is applied.
            var unmodifiedData = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);

            // Only a change into Cancelling or Canceled counts as a cancel. A task that is already
            // Canceled and saved again with the same state goes through the name switch and the
            // TaskEdit rule instead.
            if (model.State != unmodifiedData.State &&
                (model.State == ServerTaskState.Cancelling ||
                 model.State == ServerTaskState.Canceled))
            {
                return CanCancelTask(model, principal, queryExecutor);
            }

            RestrictionResult result = null;
            // For Deploy and RunbookRun, the matching create permission is required on top of the
            // base TaskEdit check. BulkDeployment returns a veto straight away, so it can never be
            // edited through this path.
            switch (model.Name)
            {
                case "Deploy":
                    result = CanVeto(Permission.DeploymentCreate);
                    break;
                case "RunbookRun":
                    result = CanVeto(Permission.RunbookRunCreate);
                    break;
                case "BulkDeployment":
                    return RestrictionResult.Veto(Permission.DeploymentCreate);
            }

            // The result here is null either because CanVeto granted the permission or because no
            // case matched the name. In both cases the conventional TaskEdit rule makes the
            // decision.
            return result ?? base.CanUpdate(model, principal, queryExecutor);
        }

        RestrictionResult CanCancelTask(ServerTask model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Item2 of the registration tuple holds the task's arguments. Each cast assumes the
            // registration for that name yields that argument type, and a mismatch throws
            // InvalidCastException.
            switch (model.Name)
            {
                case "Health":
                    return CanCancelHealthCheckTask(principal,
                        queryExecutor,
                        (HealthCheckTaskArguments)serverTaskRegistrations
                            .GetControllerAndArgumentsForTask(model)
                            .Item2);

                case "Upgrade":
                    return CanCancelUpgradeTask(principal,
                        queryExecutor,
                        (UpgradeTaskArguments)serverTaskRegistrations
                            .GetControllerAndArgumentsForTask(model)
                            .Item2);

                case "UpdateCalamari":
                    return CanCancelUpdateCalamariTask(principal,
                        queryExecutor,
                        (UpdateCalamariTaskArguments)serverTaskRegistrations
                            .GetControllerAndArgumentsForTask(model)
                            .Item2);

                case "AdHocScript":
                    return CanCancelAdHocScriptTask(principal,
                        queryExecutor,
                        (ScriptTaskArguments)serverTaskRegistrations
                            .GetControllerAndArgumentsForTask(model)
                            .Item2);

                // Deployments and runbook runs carry their own project, environment and tenant
                // ids, so they are checked against those ids directly instead of through machine
                // translation.
                case "Deploy":
                case "RunbookRun":
                    return CanCancelDeploymentTask(principal, model);
                case "BulkDeployment":
                    return RestrictionResult.Veto(Permission.TaskCancel);
                default:
                    // Any other task name only needs TaskCancel somewhere in the space, in any
                    // scope.
                    return principal.When.Using(Permission.TaskCancel)
                        .ForAnyScope()
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.TaskCancel);
            }
        }

        RestrictionResult CanCancelAdHocScriptTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            ScriptTaskArguments adHocScriptArgs)
        {
            // Explicit machines and target roles are both turned into environments and tenants and
            // then merged with the ids given directly in the arguments.
            var (machineEnvironments, machineTenants) =
                TranslateMachineIds(queryExecutor, adHocScriptArgs.MachineIds);
            var (targetRoleEnvironments, targetRoleTenants) =
                TranslateTargetRoles(queryExecutor, adHocScriptArgs.TargetRoles);

            var environments = machineEnvironments
                .Concat(targetRoleEnvironments)
                .Concat(adHocScriptArgs.EnvironmentIds)
                .Distinct();
            var tenantIds = machineTenants
                .Concat(targetRoleTenants)
                .Concat(adHocScriptArgs.TenantIds)
                .Distinct();

            // The choice depends on whether machines or roles were requested, not on whether they
            // matched anything. Machine ids that match no target leave the environments empty, and
            // the check then falls back to any environment, yet MachineEdit is still required.
            return adHocScriptArgs.MachineIds.Any() || adHocScriptArgs.TargetRoles.Any()
                ? HasMachineEditAndTaskCancelInAnyPermutation(principal, environments, tenantIds)
                : HasTaskCancelInAnyPermutation(principal, environments, tenantIds);
        }

        RestrictionResult CanCancelUpdateCalamariTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            UpdateCalamariTaskArguments upgradeCalamariArgs)
        {
            // A null machine list is treated as empty, so the task then only needs TaskCancel.
            var machineIds = upgradeCalamariArgs.MachineIds ?? [];
            var (environments, tenantIds) = TranslateMachineIds(queryExecutor, machineIds);

            return machineIds.Any()
                ? HasMachineEditAndTaskCancelInAnyPermutation(principal, environments, tenantIds)
                : HasTaskCancelInAnyPermutation(principal, environments, tenantIds);
        }

        RestrictionResult CanCancelUpgradeTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            UpgradeTaskArguments upgradeArgs)
        {
            var (environments, tenantIds) = TranslateMachineIds(queryExecutor, upgradeArgs.MachineIds);

            return upgradeArgs.MachineIds.Any()
                ? HasMachineEditAndTaskCancelInAnyPermutation(principal, environments, tenantIds)
                : HasTaskCancelInAnyPermutation(principal, environments, tenantIds);
        }

        /// <summary>
        /// Unlike the other machine tasks, a health check always needs MachineEdit. With no
        /// machines, the only pairing tested is any environment with any tenant.
        /// </summary>
        RestrictionResult CanCancelHealthCheckTask(
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            HealthCheckTaskArguments healthCheckArgs)
        {
            var (environments, tenantIds) = TranslateMachineIds(queryExecutor, healthCheckArgs.MachineIds);

            return HasMachineEditAndTaskCancelInAnyPermutation(principal, environments, tenantIds);
        }

        /// <summary>
        /// Cancelling is allowed if at least one environment/tenant pairing grants TaskCancel, with
        /// the project left open to any project.
        /// </summary>
        RestrictionResult HasTaskCancelInAnyPermutation(
            ISpacePartitionPrincipal principal,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId> tenantIds)
        {
            return ForEachScopePermutation(environmentIds, tenantIds)
                .Select(applyScope =>
                    applyScope(
                            principal.When.Using(Permission.TaskCancel).ForAnyProject())
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.TaskCancel))
                .AnyAreAllowed();
        }

        /// <summary>
        /// Within each pairing both permissions must hold under the same scope. For example,
        /// MachineEdit on E1 together with TaskCancel on E2 passes no pairing.
        /// </summary>
        RestrictionResult HasMachineEditAndTaskCancelInAnyPermutation(
            ISpacePartitionPrincipal principal,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId> tenantIds)
        {
            return ForEachScopePermutation(environmentIds, tenantIds)
                .Select(applyScope =>
                    applyScope(principal.When.Using(Permission.MachineEdit))
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.MachineEdit)
                        .And(
                            applyScope(
                                    principal.When.Using(Permission.TaskCancel)
                                        .ForAnyProject())
                                .GetAuthorizationResult()
                                .ToRestrictionResult(Permission.TaskCancel)
                        )
                )
                .AnyAreAllowed();
        }

        /// <summary>
        /// The method yields the cross product of environments and tenants as builder functions.
        /// For example, environments {E1, E2} and tenants {T1} give E1/T1 and E2/T1. No
        /// environments means any environment, and no non-null tenants means any tenant. The
        /// tenants are turned into an array because they are walked once for each environment, and
        /// results are produced lazily.
        /// </summary>
        IEnumerable<Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>> ForEachScopePermutation(
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId> tenantIds)
        {
            var tenantsArray = tenantIds.ToArray();
            foreach (var applyEnvironmentScope in environmentIds.Select(environmentId => new Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>(b => b.ForEnvironment(environmentId))).DefaultIfEmpty(
                         b => b.ForAnyEnvironment()))
            {
                foreach (var applyTenantScope in tenantsArray
                             .Where(x => x != null)
                             .Select<TenantId, Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>>(tenantId => b2 => b2.ForTenant(tenantId))
                             .DefaultIfEmpty(b3 => b3.ForAnyTenant()))
                {
                    // The tenant scope is applied to the builder first, then the environment scope
                    // wraps that result.
                    yield return b => applyEnvironmentScope(applyTenantScope(b));
                }
            }
        }

        static RestrictionResult CanCancelDeploymentTask(ISpacePartitionPrincipal principal, ServerTask model)
        {
            // A deployment with no tenant is checked against any tenant, so a tenant-scoped
            // TaskCancel grant can still allow it.
            PermissionsQueryBuilderWithScope ApplyTenantScope(PermissionsScopeQueryBuilder builder)
            {
                if (model.TenantId != null)
                {
                    return builder.ForTenant(model.TenantId);
                }

                return builder.ForAnyTenant();
            }

            return ApplyTenantScope(
                    principal.When.Using(Permission.TaskCancel)
                        .ForProject(model.ProjectId)
                        .ForEnvironment(model.EnvironmentId))
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.TaskCancel);
        }

        (IEnumerable<DeploymentEnvironmentId> EnvironmentIds, IEnumerable<TenantId> TenantIds) TranslateMachineIds(
            IOctopusQueryExecutor queryExecutor,
            ReferenceCollection machineIds)
        {
            // Returning early means neither document store is queried when there are no machine
            // ids.
            if (machineIds.None()) return (Enumerable.Empty<DeploymentEnvironmentId>(), Enumerable.Empty<TenantId>());

            // Tenants are loaded with all permissions so that tag resolution is not limited by
            // what the calling principal can see.
            var tenants = tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .ToList();

            var tenantTagResolver = new TenantTagResolver(tenants);

            // Memoize caches the tenants found for each tag id, so a tag shared by many machines
            // is resolved only once.
            var resolveTagFromTenant = ((Func<string, TenantId[]>)(tenantTagId => tenantTagResolver.Resolve(tenantTagId))).Memoize();

            // The full target table is loaded once, on the first lookup, and then used as an
            // id-keyed dictionary for every machine id.
            var allDeploymentTargetsLazy = new Lazy<Dictionary<string, DeploymentTarget>>(() =>
            {
                return deploymentTargetDocumentStore
                    .WithQueryContext(queryExecutor.QueryContext)
                    .AsUserWithAllPermissions()
                    .WithFullTableCache()
                    .Query()
                    .ToList()
                    .ToDictionary(m => m.Id, m => m);
            });

            var environmentIds = new HashSet<DeploymentEnvironmentId>();
            var tenantIds = new HashSet<TenantId>();

            foreach (var machineId in machineIds)
            {
                // Machine ids with no matching deployment target are skipped and add no scope.
                if (allDeploymentTargetsLazy.Value.TryGetValue(machineId, out var machine))
                {
                    environmentIds.AddRange(machine.EnvironmentIds);
                    if (!machine.TenantIds.IsNullOrEmpty())
                    {
                        tenantIds.AddRange(machine.TenantIds);
                    }

                    if (!machine.TenantTags.IsNullOrEmpty())
                    {
                        tenantIds.AddRange(machine.TenantTags.SelectMany(resolveTagFromTenant));
                    }
                }
            }

            // The HashSets already drop duplicates, so a tenant reached both directly and through
            // a tag appears only once.
            return (environmentIds, tenantIds);
        }

        (IEnumerable<DeploymentEnvironmentId> EnvironmentIds, IEnumerable<TenantId> TenantIds) TranslateTargetRoles(
            IOctopusQueryExecutor queryExecutor,
            ReferenceCollection targetRoleIds)
        {
            if (targetRoleIds.None()) return (Enumerable.Empty<DeploymentEnvironmentId>(), Enumerable.Empty<TenantId>());

            // A new ReferenceCollection is built from the ids before being passed to
            // AppliesToRoles.
            var targetRoles = new ReferenceCollection(targetRoleIds);

            // Every deployment target is loaded and then filtered by role in memory, not in the
            // query.
            var machines = deploymentTargetDocumentStore
                .WithQueryContext(queryExecutor.QueryContext)
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .ToList()
                .Where(m => m.AppliesToRoles(targetRoles))
                .ToArray();

            // As in TranslateMachineIds, tenant tags on role-matched machines are expanded to their
            // tenants; duplicates are left for the caller's Distinct.
            var tenantTagResolver = new TenantTagResolver(tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext).AsUserWithAllPermissions().WithFullTableCache().Query().ToList());
            // The environments are returned as an array, while the tenants stay a lazy sequence
            // that is enumerated again each time the caller walks it.
            return (machines.SelectMany(m => m.EnvironmentIds).ToArray(), machines.SelectMany(m => m.TenantIds).Concat(machines.SelectMany(m => m.TenantTags).SelectMany(tenantTagResolver.Resolve)));
        }

        /// <summary>
        /// The wrapper adds the import/export and BulkDeployment rules on top of the base view
        /// filter and otherwise hands decisions to the base filter.
        /// </summary>
        private class SpaceServerTaskPermissionRequiredCanViewFilters : ISpacePartitionRestrictionFilter<ServerTask>
        {
            readonly IRestrictionFilter<ServerTask, ISpacePartitionPrincipal> baseImplementation;

            public SpaceServerTaskPermissionRequiredCanViewFilters(IRestrictionFilter<ServerTask,
                ISpacePartitionPrincipal> baseImplementation)
            {
                this.baseImplementation = baseImplementation;
            }

            public System.Linq.Expressions.Expression<Func<ServerTask, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // The query filter keeps the import/export rule of ShouldInclude, as the generic
                // version of this restriction does.
                var expression = baseImplementation.CreateExpressionFilterConditionFor(principal, queryFactory);
                // For principals without import/export rights, tasks named ImportProjects or
                // ExportProjects are removed at query level, joined with AND to the base
                // condition.
                if (!HasPermissionsToImportExportTasks(principal))
                {
                    System.Linq.Expressions.Expression<Func<ServerTask, bool>> notImportExportFilter = st =>
                        !new[] { "ImportProjects", "ExportProjects" }.Contains(st.Name);
                    return expression.CombineWithAnd(notImportExportFilter);
                }

                return expression;
            }

            public RestrictionResult ShouldInclude(ServerTask model,
                ISpacePartitionPrincipal principal,
                IOctopusQueryExecutor queryExecutor)
            {
                // Import/export tasks skip the base check entirely, so a space manager or the
                // system runner sees them whatever their TaskView scoping.
                if (IsImportExportTask(model))
                {
                    if (!HasPermissionsToImportExportTasks(principal))
                    {
                        return RestrictionResult.Veto(
                            "Only Space Managers can access Import/Export tasks");
                    }

                    return RestrictionResult.Allow();
                }

                // ShouldInclude vetoes BulkDeployment tasks for every principal. The query
                // expression does not exclude them, so they are dropped here for each loaded task.
                if (model.Name == "BulkDeployment")
                {
                    return RestrictionResult.Veto(Permission.TaskView);
                }

                return baseImplementation.ShouldInclude(model, principal, queryExecutor);
            }
        }

        static bool IsImportExportTask(ServerTask model)
        {
            return model.Name == "ImportProjects" || model.Name == "ExportProjects";
        }

        static bool HasPermissionsToImportExportTasks(ISpacePartitionPrincipal principal)
        {
            // The principal qualifies by holding the space manager role or by being the system
            // runner.
            return principal.IsInRole("userroles-spacemanager")
                   || principal.IsSystemRunner().IsAuthorized;
        }
    }
}
