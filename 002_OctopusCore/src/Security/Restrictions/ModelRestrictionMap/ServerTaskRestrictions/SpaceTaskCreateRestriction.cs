using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.Upgrade;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    [ApplicableSpacePermissions(Permission.TaskCreate,
        PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public partial class SpaceTaskCreateRestriction : SpaceDocumentRestriction<ServerTask>
    {
        readonly IServerTaskRegistrations serverTaskRegistrations;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

        public SpaceTaskCreateRestriction(
            IServerTaskRegistrations serverTaskRegistrations,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
        {
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        }

        /// <summary>
        /// Decides whether a task may be created, by task name. A health, upgrade, Calamari update
        /// or ad hoc script task with no arguments gets no task-specific checks. It must pass the
        /// all-environments sweep, which throws on failure, and then needs TaskCreate in any scope.
        /// </summary>
        public override RestrictionResult CanCreate(ServerTask model,
            ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // A null Arguments also has to be handled before the switch, because IsRestricted
            // later reads values from model.Arguments.
            if (model.Arguments == null &&
                new[] { "Health", "Upgrade", "UpdateCalamari", "AdHocScript" }.Contains(model.Name))
            {
                VerifyAllEnvironments(principal, queryExecutor);
                return principal.When
                    .Using(Permission.TaskCreate)
                    .ForAnyScope()
                    .GetAuthorizationResult().ToRestrictionResult(Permission.TaskCreate);
            }

            // ReSharper disable once StringLiteralTypo
            switch (model.Name)
            {
                case "Health":
                    // Each cast assumes the registration returns the argument type that matches
                    // the task name. A mismatch throws InvalidCastException rather than returning
                    // a veto.
                    var (_, healthCheckTaskArgs) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
                    return CanCreateHealthTask(model, principal, queryExecutor,
                        (HealthCheckTaskArguments)healthCheckTaskArgs);
                case "Upgrade":
                    var (_, upgradeTaskArgs) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
                    return CanCreateUpgradeTask(model, principal, queryExecutor,
                        (UpgradeTaskArguments)upgradeTaskArgs);
                case "UpdateCalamari":
                    var (_, updateCalamariArgs) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
                    return CanCreateUpdateCalamariTask(principal, queryExecutor,
                        (UpdateCalamariTaskArguments)updateCalamariArgs);
                case "Deploy":
                case "RunbookRun":
                    return CanCreateDeployTask(model, principal);
                case "AdHocScript":
                    var (_, adHocScriptArgs) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
                    return CanCreateAdHocScriptTask(model, principal, queryExecutor, (ScriptTaskArguments)adHocScriptArgs);
                case "ExportProjects":
                    return CanCreateExportTask(principal);
                case "ImportProjects":
                    var (_, importProjectsTaskArgs) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
                    return CanCreateImportTask((ImportTaskArguments)importProjectsTaskArgs, principal);
                case "BulkDeployment":
                    // When you are doing bulk deployments, which means it is being used from the UI, we don't know what
                    // tenants you will have access to until after you have created the tasks, which is when the deployments
                    // are transformed from specific project, release and environment to release and environment pairings specific
                    // for each tenant to which you have access.
                    return RestrictionResult.Veto(Permission.DeploymentCreate);
            }

            // Any task name not listed above needs only TaskCreate in some scope.
            return principal.When
                .Using(Permission.TaskCreate)
                .ForAnyScope()
                .GetAuthorizationResult().ToRestrictionResult(Permission.TaskCreate);
        }

        /// <summary>
        /// Ad hoc scripts take one of two paths. With worker pools or workers, only machine, worker
        /// pool and TaskCreate checks run. Without them, the environments, tenants, machines and
        /// target roles named in the arguments are checked.
        /// </summary>
        RestrictionResult CanCreateAdHocScriptTask(
            ServerTask model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            ScriptTaskArguments arguments)
        {
            var hasEnvironmentWriteAccess = false;
            List<DeploymentEnvironmentId> environmentIds;
            // In this branch the environment IDs come only from the workers' machines. Any
            // EnvironmentIds, TenantIds or TargetRoles in the arguments are only passed on to the
            // worker pool check.
            if (arguments.WorkerPoolIds.Any() || arguments.WorkerIds.Any())
            {
                bool hasWorkerWriteAccess;
                (hasWorkerWriteAccess, environmentIds) =
                    VerifyMachineAccess(principal, arguments.WorkerIds, queryExecutor);
                VerifyWorkerPoolAccess(model, arguments.EnvironmentIds, arguments.WorkerPoolIds, principal,
                    hasWorkerWriteAccess);
                return HasTaskCreateInAnyEnvironment(principal, environmentIds);
            }

            environmentIds = new List<DeploymentEnvironmentId>();

            hasEnvironmentWriteAccess |= VerifyEnvironmentAccess(principal, arguments.EnvironmentIds);
            environmentIds.AddRange(arguments.EnvironmentIds);

            // Naming any tenant counts as narrowing the scope, so it skips the all-environments
            // sweep. Tenant access is then checked per scope pair further down.
            var hasTenantReadAccess = arguments.TenantIds.Any();
            hasEnvironmentWriteAccess |= hasTenantReadAccess;

            var (hasMachineWriteAccess, machineEnvironmentIds) =
                VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor);
            hasEnvironmentWriteAccess |= hasMachineWriteAccess;
            environmentIds.AddRange(machineEnvironmentIds);

            hasEnvironmentWriteAccess |= VerifyTargetRoleAccess(principal, arguments.TargetRoles,
                arguments.EnvironmentIds, queryExecutor);

            // None of the inputs narrowed the scope, so the user must be able to view every
            // environment and edit machines in it. Otherwise this throws.
            if (!hasEnvironmentWriteAccess)
            {
                VerifyAllEnvironments(principal, queryExecutor);
            }

            if (!hasTenantReadAccess)
            {
                return HasTaskCreateInAnyEnvironment(principal, environmentIds);
            }

            // Every environment is paired with every tenant, and every pair must grant both
            // TaskCreate and MachineEdit. For example, 2 environments and 3 tenants give 6 pairs.
            // With no environments, each tenant is paired with any environment.
            return ForEachScopePermutation(environmentIds, arguments.TenantIds)
                .Select(applyScope =>
                {
                    var hasTaskCreate = applyScope(principal.When
                            .Using(Permission.TaskCreate)
                            .ForAnyProject())
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.TaskCreate);

                    var hasMachineEdit = applyScope(principal.When
                            .Using(Permission.MachineEdit))
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.MachineEdit);

                    return hasTaskCreate.And(hasMachineEdit);
                })
                .Aggregate((left, right) => left.And(right));
        }

        RestrictionResult CanCreateDeployTask(ServerTask model, ISpacePartitionPrincipal principal)
        {
            // A deployment with no tenant is checked against any tenant rather than a specific
            // one.
            PermissionsQueryBuilderWithScope ApplyTenantScope(PermissionsScopeQueryBuilder builder)
            {
                if (model.TenantId == null)
                    return builder.ForAnyTenant();

                return builder.ForTenant(model.TenantId);
            }

            var deploymentCreate = ApplyTenantScope(principal.When
                    .Using(Permission.DeploymentCreate)
                    .ForProject(model.ProjectId)
                    .ForEnvironment(model.EnvironmentId))
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.DeploymentCreate);

            // The tenant scope is applied before the project and environment here, and after them
            // for DeploymentCreate above. Both results must allow.
            var taskCreate = ApplyTenantScope(principal.When
                    .Using(Permission.TaskCreate))
                .ForProject(model.ProjectId)
                .ForEnvironment(model.EnvironmentId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.TaskCreate);

            return deploymentCreate.And(taskCreate);
        }

        RestrictionResult CanCreateUpdateCalamariTask(ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor, UpdateCalamariTaskArguments arguments)
        {
            // Item1 is the machine write-access flag. Item2, the environments, is not used,
            // because TaskCreate is then checked in any scope.
            var result = VerifyMachineAccess(principal, arguments.MachineIds ?? [], queryExecutor);

            if (!result.Item1)
            {
                VerifyAllEnvironments(principal, queryExecutor);
            }

            return principal.When
                .Using(Permission.TaskCreate)
                .ForAnyScope()
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.TaskCreate);
        }

        RestrictionResult CanCreateUpgradeTask(ServerTask model, ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor, UpgradeTaskArguments arguments)
        {
            // When the task is restricted to workers or names a worker pool, the all-environments
            // sweep is skipped below. The worker pool check covers that case.
            var checkExtraEnvironments = !model.IsRestricted("Workers", arguments.WorkerPoolId);

            var hasEnvironmentWriteAccess = VerifyEnvironmentAccess(principal, arguments.EnvironmentId);

            var (hasMachineWriteAccess, environmentIds) =
                VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor);
            hasEnvironmentWriteAccess |= hasMachineWriteAccess;

            // This runs before the sweep, so a missing WorkerEdit permission is reported ahead of
            // missing environment permissions.
            VerifyWorkerPoolAccess(model, arguments.EnvironmentId, arguments.WorkerPoolId, principal,
                hasEnvironmentWriteAccess);

            if (checkExtraEnvironments && !hasEnvironmentWriteAccess)
            {
                VerifyAllEnvironments(principal, queryExecutor);
            }

            // Now that we know they either have that specific environment access or they have all environments 
            // access, we need to check if they have TaskCreate permission and exited for any scopes we are trying 
            // to upgrade.
            return HasTaskCreateInAnyEnvironment(principal, environmentIds);
        }

        /// <summary>
        /// With no environment IDs this yields a single any-environment scope, so callers always
        /// evaluate at least one scope.
        /// </summary>
        IEnumerable<Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>> ForEachEnvironmentScope(
            IEnumerable<DeploymentEnvironmentId> environmentIds)
        {
            if (environmentIds.None())
            {
                yield return b => b.ForAnyEnvironment();
            }

            foreach (var environmentId in environmentIds)
            {
                yield return b => b.ForEnvironment(environmentId);
            }
        }

        RestrictionResult CanCreateHealthTask(
            ServerTask model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor,
            HealthCheckTaskArguments arguments)
        {
            // This is the same flow as CanCreateUpgradeTask, but it calls the local IsRestricted
            // overload instead of the model extension.
            var checkExtraEnvironments = !IsRestricted(model, "Workers", arguments.WorkerPoolId);

            var hasEnvironmentWriteAccess = VerifyEnvironmentAccess(principal, arguments.EnvironmentId);

            var (hasMachineWriteAccess, environmentIds) =
                VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor);
            hasEnvironmentWriteAccess |= hasMachineWriteAccess;

            VerifyWorkerPoolAccess(model, arguments.EnvironmentId, arguments.WorkerPoolId, principal,
                hasEnvironmentWriteAccess);

            if (checkExtraEnvironments && !hasEnvironmentWriteAccess)
            {
                VerifyAllEnvironments(principal, queryExecutor);
            }

            // Now that we know they either have that specific environment access or they have all environments 
            // access, we need to check if they have TaskCreate permission and exited for any scopes we are trying 
            // to execute.
            return HasTaskCreateInAnyEnvironment(principal, environmentIds);
        }

        RestrictionResult CanCreateExportTask(ISpacePartitionPrincipal principal)
        {
            // The system runner bypasses the Space Manager role checks for exports.
            if (principal.IsSystemRunner().IsAuthorized)
                return RestrictionResult.Allow();

            return CanImportExport(principal);
        }

        RestrictionResult CanCreateImportTask(ImportTaskArguments taskArguments, ISpacePartitionPrincipal principal)
        {
            if (principal.IsSystemRunner().IsAuthorized)
                return RestrictionResult.Allow();

            // Imports need the Space Manager role in this space and, when importing from another
            // space, in that source space as well.
            return CanImportExport(principal)
                .And(CanImportFromSpace(principal, taskArguments));
        }

        static RestrictionResult CanImportExport(ISpacePartitionPrincipal principal)
        {
            // We can't simply say that if you are an administrator you can import so here we make sure you are
            // actually a space manager since they are able to export all projects.
            if (!principal.IsInRole("userroles-spacemanager"))
                return RestrictionResult.Veto("Only Space Managers can create an import or export");

            return RestrictionResult.Allow();
        }

        RestrictionResult CanImportFromSpace(ISinglePartitionPrincipal principal, ImportTaskArguments taskArguments)
        {
            if (taskArguments.ImportSource is ProjectImportFromSpaceSource projectImportFromSpaceSource)
            {
                var importFromSpaceId = projectImportFromSpaceSource.SpaceId;
                // The role is checked in the source space by switching the principal, not in the
                // space receiving the import.
                if (principal.SwitchToSpacePrincipal(importFromSpaceId).IsInRole("userroles-spacemanager"))
                    // If we're confirmed to have access to clone from the source space, allow the creation of this
                    // ImportProjects ServerTask
                    return RestrictionResult.Allow();

                return RestrictionResult.Veto(
                    "Cannot import from a Space for which you are not the Space Manager");
            }

            // Import sources other than another space need no extra check here.
            return RestrictionResult.Allow();
        }
        
        /// <summary>
        /// Allows when TaskCreate holds for any project and any tenant in at least one of the given
        /// environments. An empty list falls back to any environment.
        /// </summary>
        RestrictionResult HasTaskCreateInAnyEnvironment(ISpacePartitionPrincipal principal,
            IEnumerable<DeploymentEnvironmentId> environmentIds)
        {
            // Now that you have environment read, we need to make sure you can at least do something at the pairing of
            // environment and whatever scope we are currently iterating, hence iterating environments still. Also, this
            // ensures that if we don't have any environments (which really only happens with releases during UI deployments)
            // we are still iterating at lease once.
            return ForEachEnvironmentScope(environmentIds)
                .Select(applyEnvironment =>
                {
                    // You can't upgrade a tentacle without having attended to see what tentacles are there, so you
                    // might as well just enforce Project and Tenant read access.
                    return applyEnvironment(principal.When.Using(Permission.TaskCreate))
                        .ForAnyProject()
                        .ForAnyTenant()
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.TaskCreate);
                })
                .AnyAreAllowed();
        }

        /// <summary>
        /// Builds one scope function per environment and tenant pair, using any environment or any
        /// tenant when a list is empty. For example, no environments and no tenants yield exactly
        /// one function.
        /// </summary>
        IEnumerable<Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>> ForEachScopePermutation(
            IEnumerable<DeploymentEnvironmentId> environmentIds, IEnumerable<TenantId> tenantIds)
        {
            // The tenants are materialised once because the inner loop walks them again for every
            // environment.
            var tenantsArray = tenantIds.ToArray();

            foreach (var applyEnvironmentScope in environmentIds.Select(environmentId =>
                    new Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>(b =>
                        b.ForEnvironment(environmentId)))
                .DefaultIfEmpty(b => b.ForAnyEnvironment()))
            {
                foreach (var applyTenantScope in tenantsArray
                             .Select(tenantId => new Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>(b => b.ForTenant(tenantId)))
                             .DefaultIfEmpty(b => b.ForAnyTenant()))
                {
                    yield return b => applyEnvironmentScope(applyTenantScope(b));
                }
            }
        }

        void VerifyAllEnvironments(ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // This checks every environment in the space. The full-table cache avoids querying the
            // store again on repeated calls within the same query context.
            var environments = deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .WithFullTableCache()
                .Query().ToList();

            // View access is checked first, so a user lacking both permissions gets the
            // EnvironmentView error.
            if (environments.Any(e => !principal.HasEnvironmentView(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.EnvironmentView,
                    "You must have permission to view all the environments.");
            }

            if (environments.Any(e => !principal.HasMachineEdit(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.MachineEdit,
                    "You must have permission to edit all the machines.");
            }
        }
        
        bool IsRestricted(ServerTask model, string restrictedTo, WorkerPoolId workerPoolId)
        {
            // A null pool becomes an empty collection, which then counts as restricted only
            // through the RestrictedTo argument.
            var workerPoolIds = workerPoolId != null
                ? new ReferenceCollection<WorkerPoolId>(new[] { workerPoolId })
                : new ReferenceCollection<WorkerPoolId>();

            return IsRestricted(model, restrictedTo, workerPoolIds);
        }

        /// <summary>
        /// Any supplied ID counts as restricted, whatever the argument says. Otherwise the
        /// RestrictedTo value in the arguments must equal restrictedTo exactly, case included. A
        /// missing value gives false.
        /// </summary>
        bool IsRestricted(ServerTask model, string restrictedTo, ReferenceCollection<WorkerPoolId> workerPoolIds)
        {
            // Health check was restricted
            if (workerPoolIds.Any())
                return true;

            // If the task has been restricted to the provided restriction
            return string.Equals(model.Arguments.Value<string>(Octopus.Core.Resources.BuiltInTasks.Health.Arguments.RestrictedTo), restrictedTo);
        }

        bool IsRestricted(ServerTask model, string restrictedTo,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds)
        {
            // Health check was restricted
            if (environmentIds.Any())
                return true;

            // If the task has been restricted to the provided restriction
            return string.Equals(model.Arguments.Value<string>(Octopus.Core.Resources.BuiltInTasks.Health.Arguments.RestrictedTo), restrictedTo);
        }

        /// <summary>
        /// A null environment is turned into an empty collection, which returns false without
        /// throwing.
        /// </summary>
        /// <summary>
        /// Returns false with no environments when no machines are named (no check was made);
        /// otherwise true with the environments of the named deployment targets. A target passes
        /// when one of its environments grants EnvironmentView and one grants MachineEdit; an id
        /// that is no deployment target is taken as a worker and needs WorkerEdit. A failed check
        /// throws, as the environment checks beside it do.
        /// </summary>
        (bool, List<DeploymentEnvironmentId>) VerifyMachineAccess(ISpacePartitionPrincipal principal, ReferenceCollection machineIds, IOctopusQueryExecutor queryExecutor)
        {
            var environmentIds = new List<DeploymentEnvironmentId>();
            if (!machineIds.Any())
            {
                return (false, environmentIds);
            }

            var deploymentTargets = deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext);
            foreach (var id in machineIds)
            {
                var machine = deploymentTargets.GetOrNull(id);
                if (machine != null)
                {
                    environmentIds.AddRange(machine.EnvironmentIds);

                    if (!machine.EnvironmentIds.Any(e => principal.HasEnvironmentView(e)))
                    {
                        throw new UserDoesNotHaveAccessException(Permission.EnvironmentView, "You must have permission to view at least one of the environments that this machine belongs to.");
                    }

                    if (!machine.EnvironmentIds.Any(e => principal.HasMachineEdit(e)))
                    {
                        throw new UserDoesNotHaveAccessException(Permission.MachineEdit, "You must have permission to edit machines in at least one of the environments that this machine belongs to.");
                    }

                    continue;
                }

                if (!principal.HasWorkerEdit())
                {
                    throw new UserDoesNotHaveAccessException(Permission.WorkerEdit, "You must have permission to edit workers.");
                }
            }

            return (true, environmentIds);
        }

        bool VerifyEnvironmentAccess(ISpacePartitionPrincipal principal, DeploymentEnvironmentId environmentId)
        {
            return VerifyEnvironmentAccess(principal,
                environmentId == null ? new ReferenceCollection<DeploymentEnvironmentId>() :
                new ReferenceCollection<DeploymentEnvironmentId>(new DeploymentEnvironmentId[]
                    { environmentId }));
        }

        bool VerifyEnvironmentAccess(ISpacePartitionPrincipal principal,
            ReferenceCollection<DeploymentEnvironmentId> environments)
        {
            // An empty list gives false, so the caller falls back to the all-environments sweep
            // instead of treating this as a pass.
            if (!environments.Any()) return false;

            // Every listed environment must pass, not just one. The first failure throws rather
            // than returning false.
            if (environments.Any(e => !principal.HasEnvironmentView(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.EnvironmentView,
                    "You must have permission to view all the environments.");
            }

            if (environments.Any(e => !principal.HasMachineEdit(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.MachineEdit,
                    "You must have permission to edit machines in all the environments.");
            }

            return true;
        }

        void VerifyWorkerPoolAccess(ServerTask model, DeploymentEnvironmentId environmentId,
            WorkerPoolId workerPoolId, ISpacePartitionPrincipal principal, bool checksAlreadyDone)
        {
            // A null worker pool is dropped, leaving an empty collection.
            VerifyWorkerPoolAccess(model,
                environmentId == null ? new ReferenceCollection<DeploymentEnvironmentId>() :
                new ReferenceCollection<DeploymentEnvironmentId>(new DeploymentEnvironmentId[]
                    { environmentId }),
                new[] { workerPoolId }.WhereNotNull().ToReferenceCollection(), principal, checksAlreadyDone);
        }

        void VerifyWorkerPoolAccess(ServerTask model,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds,
            ReferenceCollection<WorkerPoolId> workerPoolIds, ISpacePartitionPrincipal principal,
            bool checksAlreadyDone)
        {
            var wasRestricted = IsRestricted(model, "DeploymentTargets", environmentIds);
            var wasRestrictedToWorkerPool = IsRestricted(model, "Workers",
                workerPoolIds.Select(id => id.Value).ToReferenceCollection<WorkerPoolId>());

            // WorkerEdit is not required when the task is not aimed at workers and is either
            // restricted to deployment targets or environments, or the caller's environment or
            // machine checks already succeeded.
            if (!wasRestrictedToWorkerPool && (wasRestricted || checksAlreadyDone))
            {
                return;
            }

            // Otherwise the user needs WorkerEdit. Being restricted to a worker pool forces this
            // check even after the other checks have passed.
            if (!principal.HasWorkerEdit())
            {
                throw new UserDoesNotHaveAccessException(Permission.WorkerEdit,
                    "You must have permission to edit workers.");
            }
        }
    }
}
