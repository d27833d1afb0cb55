using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using static Octopus.Core.Resources.BuiltInTasks;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.Upgrade;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    /// <summary>
    /// Implements Octopus security for creating server tasks.
    /// </summary>
    [ApplicableSpacePermissions(Permission.TaskCreate, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public partial class SpaceTaskCreateRestriction<TServerTask> : SpaceDocumentRestriction<TServerTask> where TServerTask : ServerTask
    {
        private readonly IServerTaskRegistrations serverTaskRegistrations;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

        public SpaceTaskCreateRestriction(IServerTaskRegistrations serverTaskRegistrations,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
        {
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        }

        public override RestrictionResult CanCreate(TServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // A health, upgrade, Calamari update or ad hoc script task without arguments carries no
            // scope. The caller must view and edit machines in every environment, or an exception
            // is thrown, and then needs TaskCreate in any scope.
            if (model.Arguments == null &&
                new[] { "Health", "Upgrade", "UpdateCalamari", "AdHocScript" }.Contains(model.Name))
            {
                VerifyAllEnvironments(principal, queryExecutor);
                return principal.When
                    .Using(Permission.TaskCreate)
                    .ForAnyScope()
                    .GetAuthorizationResult()
                    .ToRestrictionResult(Permission.TaskCreate);
            }

            // Every case except Deploy, RunbookRun, ExportProjects and BulkDeployment casts the
            // registered arguments to a specific type. A task name paired with arguments of a
            // different type fails at the cast.
            switch (model.Name)
            {
                case "Health":
                    return CanCreateHealthTask(model, principal, queryExecutor, (HealthCheckTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2);
                case "Upgrade":
                    return CanCreateUpgradeTask(model, principal, queryExecutor, (UpgradeTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2);
                case "UpdateCalamari":
                    return CanCreateUpdateCalamariTask(principal, queryExecutor, (UpdateCalamariTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2);
                case "Deploy":
                case "RunbookRun":
                    return CanCreateDeployTask(model, principal);
                case "AdHocScript":
                    return CanCreateAdHocScriptTask(model, principal, queryExecutor, (ScriptTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2);
                case "ExportProjects":
                    return CanCreateExportTask(principal);
                case "ImportProjects":
                    return CanCreateImportTask((ImportTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2, principal);
                case "BulkDeployment":
                    // Bulk deployments are always vetoed here, citing DeploymentCreate.
                    return RestrictionResult.Veto(Permission.DeploymentCreate);
                default:
                    // Unlisted task names need only TaskCreate in some scope.
                    return principal.When
                        .Using(Permission.TaskCreate)
                        .ForAnyScope()
                        .GetAuthorizationResult()
                        .ToRestrictionResult(Permission.TaskCreate);
            }
        }

        private RestrictionResult CanCreateAdHocScriptTask(ServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor, ScriptTaskArguments arguments)
        {
            var hasTaskCreateInEnvironmentScope = false;

            // Scripts are more restrictive - a user is allowed to run Adhoc scripts on machines in an environment when they
            // have the relevant Task Create permission (and Machine Edit response) in that environment. or no environment, but all roles.
            // It can have a restricted Worker Pool setting, which takes over.
            // This is different to other tasks, as scripts can impact everything
            var workersToCheck = new List<DeploymentEnvironmentId>();
            // If any worker pool or worker is given, the worker path decides the result on its
            // own. Environments, tenants, machines and target roles in the arguments are not
            // consulted.
            if (arguments.WorkerPoolIds.Any() || arguments.WorkerIds.Any())
            {
                var (verifiedAllMachinesScoped, machinesThatWereChecked) = VerifyMachineAccess(principal, arguments.WorkerIds, queryExecutor); // Only allow if specified machines are in the environments they have permission to deploy to.
                workersToCheck.AddRange(machinesThatWereChecked);
                VerifyWorkerPoolAccess(model, arguments.EnvironmentIds, arguments.WorkerPoolIds, principal, verifiedAllMachinesScoped);

                // Only the environments returned for the workers are checked. If none came back,
                // this falls back to TaskCreate in any environment.
                return HasTaskCreateInAnyEnvironment(principal, workersToCheck);
            }

            var environmentsToCheck = new List<DeploymentEnvironmentId>();

            // But if they specify explicit environments, we can allow them to run scripts on those environments and the specified target roles:
            //
            // [Deployment Target(X), Deployment Target(Y)] (this is the legacy approach using tenancy + deployment targets)
            // - they need permission to deploy to environment X and Y
            //
            // [Tenant(T), Deployment Target(X), Deployment Target(Y)] (this is the legacy approach using tenancy + deployment targets)
            // - they need = Task Create in (Environment x Tenant(T)) AND
            // - (Machine Edit and Task Create in X) AND
            // - (Machine Edit and Task Create in Y)
            //
            // [Environment(X), Environment(Y)] (supported)
            // - task creation and machine edit permissions in X and Y. This supersedes the target roles
            //
            // [Environment(X), Environment(Y), Tenant(T)] (supported)
            // - they need = Task Create in (Environment x Tenant(T)) AND
            // - (Machine Edit and Task Create in X) AND
            // - (Machine Edit and Task Create in Y)


            // Ensure we have permissions for any environments we were told to target
            var verifiedEnvironmentAccess = VerifyEnvironmentAccess(principal, arguments.EnvironmentIds);
            environmentsToCheck.AddRange(arguments.EnvironmentIds);

            var tenantsSpecified = arguments.TenantIds.Any();
            hasTaskCreateInEnvironmentScope |= verifiedEnvironmentAccess;
            // Specifying any tenant counts as environment scope here. This skips
            // VerifyAllEnvironments below, and access is then checked through the tenant ×
            // environment permutations.
            hasTaskCreateInEnvironmentScope |= tenantsSpecified;

            var (verifiedTargetRolesAccess, rolesToEnvironmentsToCheck) = VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor);
            hasTaskCreateInEnvironmentScope |= verifiedTargetRolesAccess;
            environmentsToCheck.AddRange(rolesToEnvironmentsToCheck);

            // Check target roles - this verifies Machine Edit and Task Create in each environment with the target role
            var verifiedExplicitTargetRoles = VerifyTargetRoleAccess(principal, arguments.TargetRoles, arguments.EnvironmentIds, queryExecutor); // Allow when roles specified and envs have those roles
            // The non-short-circuiting | evaluates both flags. VerifyTargetRoleAccess has already
            // run above, so any exception it throws happens regardless.
            if (!(hasTaskCreateInEnvironmentScope | verifiedExplicitTargetRoles))
            {
                // Reached only when no environment, tenant, machine or target role gave a scope.
                // The caller must then be able to view environments and edit machines in every
                // environment, or this throws.
                VerifyAllEnvironments(principal, queryExecutor);
            }

            // If there are no tenants, we can just check the environments they have access to
            if (!tenantsSpecified)
            {
                // With no tenants, TaskCreate in any one of the collected environments is enough.
                // An empty list falls back to TaskCreate in any environment.
                return HasTaskCreateInAnyEnvironment(principal, environmentsToCheck);
            }

            // now confirm the principal has the correct permissions across all environments, as well as restrictions
            return ForEachScopePermutation(environmentsToCheck, arguments.TenantIds)
                .Select(applyScope =>
                    {
                        var projectResult = applyScope(principal.When.Using(Permission.TaskCreate)
                            .ForAnyProject()).GetAuthorizationResult().ToRestrictionResult(Permission.TaskCreate);
                        var machineResult = applyScope(principal.When.Using(Permission.MachineEdit)).GetAuthorizationResult().ToRestrictionResult(Permission.MachineEdit);
                        return projectResult.And(machineResult);
                    }
                ).Aggregate((left, right) => left.And(right));
        }

        private RestrictionResult CanCreateDeployTask(ServerTask model, ISpacePartitionPrincipal principal)
        {
            // A task without a tenant is checked against any tenant; otherwise the check is for
            // its own tenant only.
            PermissionsQueryBuilderWithScope ApplyTenantScope(PermissionsScopeQueryBuilder builder)
            {
                if (model.TenantId == null)
                {
                    return builder.ForAnyTenant();
                }
                return builder.ForTenant(model.TenantId);
            }

            // First ensure the user has permission to deploy in the project and environment
            var deploymentPermission = ApplyTenantScope(principal.When
                .Using(Permission.DeploymentCreate)
                .ForProject(model.ProjectId)
                .ForEnvironment(model.EnvironmentId))
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.DeploymentCreate);

            // Here the tenant scope is applied before the project and environment scopes.
            var taskCreatePermission = ApplyTenantScope(principal.When
                .Using(Permission.TaskCreate))
                .ForProject(model.ProjectId)
                .ForEnvironment(model.EnvironmentId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.TaskCreate);

            return deploymentPermission.And(taskCreatePermission);
        }

        private RestrictionResult CanCreateUpdateCalamariTask(ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor, UpdateCalamariTaskArguments arguments)
        {
            bool verifiedAllMachinesScoped;
            verifiedAllMachinesScoped = VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor).Item1;

            // Only machine access that covers every machine avoids the all-environments check.
            if (!verifiedAllMachinesScoped)
            {
                // If we could not match the permission with any machines or environments
                VerifyAllEnvironments(principal, queryExecutor);
            }

            // After the scope checks, TaskCreate in any scope is enough.
            return principal.When
                .Using(Permission.TaskCreate)
                .ForAnyScope()
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.TaskCreate);
        }

        private RestrictionResult CanCreateUpgradeTask(ServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor, UpgradeTaskArguments arguments)
        {
            var notRestrictedToWorkers = !model.IsRestricted("Workers", arguments.WorkerPoolId);

            // Otherwise we are treating the upgrade machine(s) task as a special variant of the
            // deploy/run runbook case (but restricted to a single environment, deployment target)
            var hasTaskCreateInEnvironmentScope = VerifyEnvironmentAccess(principal, arguments.EnvironmentId);

            var (verifiedAllMachinesScoped, machinesThatWereChecked) = VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor);

            hasTaskCreateInEnvironmentScope |= verifiedAllMachinesScoped;
            VerifyWorkerPoolAccess(model, arguments.EnvironmentId, arguments.WorkerPoolId, principal, hasTaskCreateInEnvironmentScope);

            // When the task is restricted to workers, or when the environment or machines were
            // verified, the all-environments check is skipped.
            if (notRestrictedToWorkers && !hasTaskCreateInEnvironmentScope)
            {
                VerifyAllEnvironments(principal, queryExecutor);
            }

            // The final result depends only on TaskCreate in the environments of the checked
            // machines, or in any environment if there were none.
            return HasTaskCreateInAnyEnvironment(principal, machinesThatWereChecked);
        }

        private IEnumerable<Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>> ForEachEnvironmentScope(IEnumerable<DeploymentEnvironmentId> environmentIds)
        {
            // An empty list yields one "any environment" scope rather than nothing, so callers
            // never get an empty sequence.
            if (!environmentIds.Any())
            {
                yield return builder => builder.ForAnyEnvironment();
            }
            else
            {
                foreach (var environmentId in environmentIds)
                {
                    yield return builder => builder.ForEnvironment(environmentId);
                }
            }
        }

        private RestrictionResult CanCreateHealthTask(ServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor, HealthCheckTaskArguments arguments)
        {
            // A worker pool id alone counts as restricted to workers, even if the RestrictedTo
            // argument says otherwise.
            var notRestrictedToWorkers = !IsRestricted(model, "Workers", arguments.WorkerPoolId);

            // Otherwise we are treating the health check task as a special variant of the
            // deploy/run runbook case (but restricted to a single environment, target/worker pool)
            var hasTaskCreateInEnvironmentScope = VerifyEnvironmentAccess(principal, arguments.EnvironmentId);

            var (verifiedAllMachinesScoped, machinesThatWereChecked) = VerifyMachineAccess(principal, arguments.MachineIds, queryExecutor);

            hasTaskCreateInEnvironmentScope |= verifiedAllMachinesScoped;
            VerifyWorkerPoolAccess(model, arguments.EnvironmentId, arguments.WorkerPoolId, principal, hasTaskCreateInEnvironmentScope);

            if (notRestrictedToWorkers && !hasTaskCreateInEnvironmentScope)
            {
                VerifyAllEnvironments(principal, queryExecutor);
            }

            return HasTaskCreateInAnyEnvironment(principal, machinesThatWereChecked);
        }

        private RestrictionResult CanCreateExportTask(ISpacePartitionPrincipal principal)
        {
            // The system runner bypasses the Space Manager checks.
            if (principal.IsSystemRunner().IsAuthorized)
            {
                return RestrictionResult.Allow();
            }

            return CanImportExport(principal);
        }

        private RestrictionResult CanCreateImportTask(ImportTaskArguments taskArguments, ISpacePartitionPrincipal principal)
        {
            if (principal.IsSystemRunner().IsAuthorized)
            {
                return RestrictionResult.Allow();
            }

            // Both checks must allow. Import also needs Space Manager rights in the source space.
            return CanImportExport(principal)
                .And(CanImportFromSpace(principal, taskArguments));
        }

        private static RestrictionResult CanImportExport(ISpacePartitionPrincipal principal)
        {
            // Only the Space Manager role in the current space may import or export.
            return !principal.IsInRole("userroles-spacemanager")
                ? RestrictionResult.Veto("Only Space Managers can create an import or export")
                : RestrictionResult.Allow();
        }

        private RestrictionResult CanImportFromSpace(ISinglePartitionPrincipal principal, ImportTaskArguments taskArguments)
        {
            switch (taskArguments.ImportSource)
            {
                case ProjectImportFromSpaceSource projectImportFromSpaceSource:
                    {
                        var sourceSpaceId = projectImportFromSpaceSource.SpaceId;

                        // The principal is switched to the source space, so the caller must be
                        // Space Manager there as well.
                        return principal.SwitchToSpacePrincipal(sourceSpaceId).IsInRole("userroles-spacemanager")
                            ? RestrictionResult.Allow()
                            : RestrictionResult.Veto("Cannot import from a Space for which you are not the Space Manager");
                    }
            }

            // Import sources other than another space add no further check.
            return RestrictionResult.Allow();
        }

        private RestrictionResult HasTaskCreateInAnyEnvironment(ISpacePartitionPrincipal principal, IEnumerable<DeploymentEnvironmentId> environmentIds)
        {
            // Any single environment scope granting TaskCreate for any project and tenant is
            // enough.
            return ForEachEnvironmentScope(environmentIds)
               .Select(applyEnvironment => applyEnvironment(principal.When.Using(Permission.TaskCreate)).ForAnyProject().ForAnyTenant().GetAuthorizationResult().ToRestrictionResult(Permission.TaskCreate)
               )
               .AnyAreAllowed();
        }

        private IEnumerable<Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope>> ForEachScopePermutation(IEnumerable<DeploymentEnvironmentId> environmentIds, IEnumerable<TenantId> tenantIds)
        {
            var tenantsArray = tenantIds.ToArray();
            // DefaultIfEmpty turns an empty list into a single "any" scope, so the nested loops
            // always yield at least one permutation. For example, 2 environments and 3 tenants
            // yield 6 scopes, while 0 environments and 2 tenants yield 2 scopes with any
            // environment.
            foreach (var applyEnvironmentScope in environmentIds.Select(ForEachEnvironmentScopePermutation).DefaultIfEmpty(ForAnyEnvironmentScopePermutation()))
            {
                foreach (var applyTenantScope in tenantsArray.Select(ForEachTenantScopePermutation).DefaultIfEmpty(ForAnyTenantScopePermutation()))
                {
                    // The tenant scope is applied to the builder first, then the environment scope
                    // is applied to the result.
                    yield return (b) => applyEnvironmentScope(applyTenantScope(b));
                }
            }
        }

        /// <summary>
        /// Verifies a permission to check environment is allowed (all environments or only specific).
        /// If the user does not have both read/view and edit/modify permissions for all environments exception is thrown
        /// </summary>
        /// <param name="principal">The current principle</param>
        /// <param name="queryExecutor">Query executor for the current request</param>
        private void VerifyAllEnvironments(ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Every environment in the space is loaded through the full table cache, so the cost
            // grows with the number of environments.
            var environments = deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .WithFullTableCache()
                .Query()
                .ToList();

            // The view check runs first, so a user lacking both permissions sees the
            // EnvironmentView error.
            if (environments.Any(e => !principal.HasEnvironmentView(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.EnvironmentView, "You must have permission to view all the environments.");
            }

            if (environments.Any(e => !principal.HasMachineEdit(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.MachineEdit, "You must have permission to edit all the machines.");
            }
        }

        private bool IsRestricted(ServerTask model, string restrictedTo, WorkerPoolId workerPoolId)
        {
            var workerPoolIds = workerPoolId != null ? new ReferenceCollection<WorkerPoolId>(new[] { workerPoolId }) : new ReferenceCollection<WorkerPoolId>();
            return IsRestricted(model, restrictedTo, workerPoolIds);
        }

        private bool IsRestricted(ServerTask model, string restrictedTo, ReferenceCollection<WorkerPoolId> workerPoolIds)
        {
            // Any supplied id counts as a restriction whatever RestrictedTo holds.
            if (workerPoolIds.Any())
            {
                return true;
            }

            // With Newtonsoft's Value<string>, a missing RestrictedTo key gives null, which never
            // equals restrictedTo. This makes such tasks count as unrestricted.
            return string.Equals(model.Arguments.Value<string>(Health.Arguments.RestrictedTo), restrictedTo);
        }

        private bool IsRestricted(ServerTask model, string restrictedTo, ReferenceCollection<DeploymentEnvironmentId> environmentIds)
        {
            if (environmentIds.Any())
            {
                return true;
            }

            return string.Equals(model.Arguments.Value<string>(Health.Arguments.RestrictedTo), restrictedTo);
        }

        /// <summary>
        /// Returns false with no environments when no machines are named (no check was made);
        /// otherwise true with the environments of the named deployment targets. A target passes
        /// when one of its environments grants EnvironmentView and one grants MachineEdit; an id
        /// that is no deployment target is taken as a worker and needs WorkerEdit. A failed check
        /// throws, as the environment checks beside it do.
        /// </summary>
        private (bool, List<DeploymentEnvironmentId>) VerifyMachineAccess(ISpacePartitionPrincipal principal, ReferenceCollection machineIds, IOctopusQueryExecutor queryExecutor)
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

        private bool VerifyEnvironmentAccess(ISpacePartitionPrincipal principal, DeploymentEnvironmentId environmentId)
        {
            return VerifyEnvironmentAccess(principal, environmentId == null ? new ReferenceCollection<DeploymentEnvironmentId>() : new ReferenceCollection<DeploymentEnvironmentId>(new[] { environmentId }));
        }

        private bool VerifyEnvironmentAccess(ISpacePartitionPrincipal principal, ReferenceCollection<DeploymentEnvironmentId> environments)
        {
            // At this point the caller already checked permissions to run so it will error out if
            // access to these machines is denied e.g.we don't need to throw again if VerifyMachineAccess
            // returns false.

            // If environment checks are enabled need to ensure the user has permission for this check
            if (!environments.Any())
            {
                return false;
            }

            // A true result means every listed environment passed both the view and the machine
            // edit checks.
            if (environments.Any(e => !principal.HasEnvironmentView(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.EnvironmentView, "You must have permission to view all the environments.");
            }

            if (environments.Any(e => !principal.HasMachineEdit(e)))
            {
                throw new UserDoesNotHaveAccessException(Permission.MachineEdit, "You must have permission to edit machines in all the environments.");
            }

            return true;
        }

        private void VerifyWorkerPoolAccess(ServerTask model, DeploymentEnvironmentId environmentId, WorkerPoolId workerPoolId, ISpacePartitionPrincipal principal, bool checksAlreadyDone)
        {
            // A null worker pool id becomes an empty collection, so it is not treated as a
            // restriction.
            VerifyWorkerPoolAccess(model, environmentId == null ? new ReferenceCollection<DeploymentEnvironmentId>() : new ReferenceCollection<DeploymentEnvironmentId>(new[] { environmentId }), new[] { workerPoolId }.WhereNotNull().ToReferenceCollection(), principal, checksAlreadyDone);
        }

        private void VerifyWorkerPoolAccess(ServerTask model,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds,
            ReferenceCollection<WorkerPoolId> workerPoolIds,
            ISpacePartitionPrincipal principal,
            bool checksAlreadyDone)
        {
            // We are checking if both selecting the deployment target, and setting the worker pool, are restricted
            // If either are set, we assume the user can pick any environment and role
            // (which is why they are also parameters to this call)
            // Please note: most of these are probably protected by other role permissions, but we should be cautious
            // The not (a | b) & c is to short circuit within the IsAuthorized - our caller has already checked if the
            // target machine info is correct, so we don't need to double up
            // We are targeting 3 scenarios, in order below:
            // (a) Machine has not been specified, nor has restriction = legacy from 2.6. User has access just by starting the
            //     task, otherwise we let the runbook restriction handle it (from 3.5)
            // (b) Machine has been specified, and we have already verified environment + machine access in CanCreateHealthTask
            // (c) Machine has NOT been specified, but we have been restricted by worker pool
            
            var restrictedToDeploymentTargets = IsRestricted(model, "DeploymentTargets", environmentIds);
            var restrictedToWorkers = IsRestricted(model, "Workers", workerPoolIds.Select(id => id.Value).ToReferenceCollection<WorkerPoolId>());

            // The worker edit check is skipped only when workers are not restricted and either
            // deployment targets are restricted or the caller has already verified environment or
            // machine access. Otherwise WorkerEdit is required.
            if (!restrictedToWorkers && (restrictedToDeploymentTargets || checksAlreadyDone))
            {
                return;
            }

            // If Workers restricted, we need to check worker access.
            if (!principal.HasWorkerEdit())
            {
                throw new UserDoesNotHaveAccessException(Permission.WorkerEdit, "You must have permission to edit workers.");
            }
        }

        internal static Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForEachEnvironmentScopePermutation(DeploymentEnvironmentId environmentId) => (b) => b.ForEnvironment(environmentId);
        internal static Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForAnyEnvironmentScopePermutation() => (b) => b.ForAnyEnvironment();

        internal static Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForEachTenantScopePermutation(TenantId tenantId) => (b) => b.ForTenant(tenantId);
        internal static Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForAnyTenantScopePermutation() => (b) => b.ForAnyTenant();
    }
}
