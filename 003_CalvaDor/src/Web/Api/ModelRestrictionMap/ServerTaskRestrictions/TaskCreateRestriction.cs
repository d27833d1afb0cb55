/*
 * Decides whether a principal may start a server task. CanCreate always requires TasksStart, then
 * switches on the task name to check the environments, machines, workers, worker pools, tenants
 * and target roles named in the arguments. Each Verify helper reports failures through
 * principal.NotAllowed and returns whether a check actually ran. Those flags decide whether
 * VerifyAllEnvironments must also pass. The collected project, environment and tenant ids then
 * feed a final permission-permutation check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using static Octopus.Core.Resources.BuiltInTasks;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap.ServerTaskRestrictions
{
    public class TaskCreateRestriction : Restriction<ServerTask>, IDocumentPermissions
    {
        /// <summary>
        /// Full-table reads used to list all environments and all deployment targets.
        /// </summary>
        readonly IFullTableCache cache;
        readonly ServerTaskRegistrations serverTaskRegistrations;

        public TaskCreateRestriction(IFullTableCache cache, ServerTaskRegistrations serverTaskRegistrations)
        {
            this.cache = cache;
            this.serverTaskRegistrations = serverTaskRegistrations;
        }

        public Permission[] GetPermissions()
        {
            return new[] {Permission.TasksStart};
        }

        public Type Type => typeof(ServerTask);

        public override RestrictionResult CanCreate(ServerTask model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Deploy adds DeploymentCreate to this set, and tenant-scoped ad hoc scripts add
            // SpaceEditMachines.
            var requiredPermissions = new HashSet<Permission> { Permission.TasksStart };
            // A task without arguments names no scope, so the principal must pass the
            // all-environments checks before Allow is returned.
            if (model.Arguments == null)
            {
                VerifyAllEnvironments(principal, queryExecutor);
                return RestrictionResult.Allow();
            }
            // hasWorkerChecksBeenDone ends up true when the task is not scoped to workers or a
            // worker pool. hasEnvironmentsCheckBeenDone records whether any environment, machine,
            // tenant or role check ran.
            var hasEnvironmentsCheckBeenDone = false;
            var hasWorkerChecksBeenDone = false;
            // Each list starts with the task's own id, which may be null. Ids found in the
            // arguments are appended, so the final check covers them too.
            var projectIds = new List<string> { model.ProjectId };
            var environmentIds = new List<string> { model.EnvironmentId };
            var tenantIds = new List<string> { model.TenantId };
            // Item2 is the typed arguments object. The casts below assume its type matches the
            // task name.
            object args = serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
            switch (model.Name)
            {
                case "Health":
                    var healthCheckArguments = (HealthCheckTaskArguments)args;
                    // True only when RestrictedTo is not "Workers" and no worker pool id is given.
                    hasWorkerChecksBeenDone = !IsRestricted(model, "Workers", healthCheckArguments.WorkerPoolId);
                    hasEnvironmentsCheckBeenDone |= VerifyEnvironmentAccess(principal, healthCheckArguments.EnvironmentId);
                    var (hasMachinesCheckBeenDone, machineEnvironments) = VerifyMachineAccess(principal, healthCheckArguments.MachineIds, queryExecutor);
                    hasEnvironmentsCheckBeenDone |= hasMachinesCheckBeenDone;
                    // Environments of the listed deployment targets join the final permutation
                    // check.
                    environmentIds.AddRange(machineEnvironments);

                    VerifyWorkerPoolAccess(model, healthCheckArguments.EnvironmentId, healthCheckArguments.WorkerPoolId, principal, hasEnvironmentsCheckBeenDone);
                    break;
                case "Upgrade":
                    var upgradeTaskArguments = (UpgradeTaskArguments)args;

                    // Follows the same sequence as Health, using the upgrade arguments.
                    hasWorkerChecksBeenDone = !IsRestricted(model, "Workers", upgradeTaskArguments.WorkerPoolId);
                    hasEnvironmentsCheckBeenDone |= VerifyEnvironmentAccess(principal, upgradeTaskArguments.EnvironmentId);
                    var (hasMachineChecksBeenDone, upgradeTaskMachineEnvironments) = VerifyMachineAccess(principal, upgradeTaskArguments.MachineIds, queryExecutor);
                    hasEnvironmentsCheckBeenDone |= hasMachineChecksBeenDone;
                    environmentIds.AddRange(upgradeTaskMachineEnvironments);

                    VerifyWorkerPoolAccess(model, upgradeTaskArguments.EnvironmentId, upgradeTaskArguments.WorkerPoolId, principal, hasEnvironmentsCheckBeenDone);
                    break;
                case "UpdateCalamari":
                    var updateCalamariTaskArguments = (UpdateCalamariTaskArguments)args;
                    // UpdateCalamari is never worker-scoped, so without machine ids it falls
                    // through to VerifyAllEnvironments.
                    hasWorkerChecksBeenDone = true;
                    hasEnvironmentsCheckBeenDone |= VerifyMachineAccess(principal, updateCalamariTaskArguments.MachineIds, queryExecutor).Item1;
                    break;
                case "Deploy":
                    // Deploy runs no argument checks. Its worker flag stays false, so
                    // VerifyAllEnvironments is skipped and only the permutation check applies.
                    requiredPermissions.Add(Permission.DeploymentCreate);
                    break;
                case "AdHocScript":
                    var scriptTaskArguments = (ScriptTaskArguments)args;
                    // A worker-targeted script keeps the worker flag false, so
                    // VerifyAllEnvironments never runs for it.
                    if (scriptTaskArguments.WorkerPoolIds.Any() || scriptTaskArguments.WorkerIds.Any())
                    {
                        hasWorkerChecksBeenDone = false;
                        var (AdHocScriptTaskMachineChecksPassed, AdHocScriptTaskMachineEnvironmentIds) = VerifyMachineAccess(principal, scriptTaskArguments.WorkerIds, queryExecutor);

                        hasEnvironmentsCheckBeenDone |= AdHocScriptTaskMachineChecksPassed;
                        environmentIds.AddRange(AdHocScriptTaskMachineEnvironmentIds);
                        // Any named pool makes IsRestricted true inside VerifyWorkerPoolAccess,
                        // which forces the worker-edit check.
                        VerifyWorkerPoolAccess(model, scriptTaskArguments.EnvironmentIds, scriptTaskArguments.WorkerPoolIds, principal, hasEnvironmentsCheckBeenDone);
                    }
                    else
                    {
                        // Otherwise the script targets environments, tenants, machines or roles,
                        // and each check that runs sets the environment flag.
                        hasWorkerChecksBeenDone = true;
                        hasEnvironmentsCheckBeenDone |= VerifyEnvironmentAccess(principal, scriptTaskArguments.EnvironmentIds);
                        environmentIds.AddRange(scriptTaskArguments.EnvironmentIds);
                        // Naming any tenant counts as a completed scope check and adds
                        // SpaceEditMachines to the required permissions.
                        var (tenantsChecksDone, tenantPermissions) = VerifyTenantAccess(scriptTaskArguments.TenantIds);
                        hasEnvironmentsCheckBeenDone |= tenantsChecksDone;
                        requiredPermissions.AddRange(tenantPermissions);

                        tenantIds.AddRange(scriptTaskArguments.TenantIds);
                        var (AdHocScriptTaskMachineChecksPassed, AdHocScriptTaskMachineEnvironmentIds) = VerifyMachineAccess(principal, scriptTaskArguments.MachineIds, queryExecutor);

                        hasEnvironmentsCheckBeenDone |= AdHocScriptTaskMachineChecksPassed;
                        environmentIds.AddRange(AdHocScriptTaskMachineEnvironmentIds);

                        // Roles count as checked even when no machine carries them.
                        hasEnvironmentsCheckBeenDone |= VerifyTargetRoleAccess(principal, scriptTaskArguments.TargetRoles, queryExecutor);
                    }
                    break;
                case "ConfigureLetsEncrypt":
                    // Only the root principal's administrator check guards this task. Both flags
                    // stay false, so no all-environments check follows.
                    principal.GetRootPrincipal().VerifyIsOctopusAdministrator();
                    break;
            }

            // Example: a Health task with no RestrictedTo, pool, environment or machine leaves the
            // flags at true and false, so every environment is verified. Adding one machine id
            // sets the environment flag and skips that step.
            var isSpaceRootTask = hasWorkerChecksBeenDone;

            if (isSpaceRootTask && !hasEnvironmentsCheckBeenDone)
                VerifyAllEnvironments(principal, queryExecutor);

            return PermissionPermutationChecks.IsAuthorizedForAnyPermutationsOfTheseScopes(principal, requiredPermissions, projectIds, environmentIds, tenantIds, null);
        }

        /// <summary>
        /// Used when a task reaches no narrower scope. The principal needs EnvironmentView and
        /// SpaceEditMachines on every cached environment, and each permission is reported at most
        /// once.
        /// </summary>
        void VerifyAllEnvironments(ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var environments = cache.ForReadingOnly.Get<DeploymentEnvironment>(queryExecutor, null).ToList();

            if (environments.Any(e => !HasEnvironmentView(principal, e.Id)))
            {
                principal.NotAllowed(Permission.EnvironmentView, "You must have permission to view all the environments.");
            }

            if (environments.Any(e => !HasMachineEdit(principal, e.Id)))
            {
                principal.NotAllowed(Permission.SpaceEditMachines, "You must have permission to edit all the machines.");
            }
        }

        /// <summary>
        /// Blank ids become an empty collection, so they do not count as a restriction.
        /// </summary>
        bool IsRestricted(ServerTask model, string restrictedTo, string id)
            => IsRestricted(model, restrictedTo, string.IsNullOrWhiteSpace(id) ? new ReferenceCollection() : new ReferenceCollection(id));

        /// <summary>
        /// True when the task's RestrictedTo argument exactly equals the given value, or when any
        /// id is supplied. The argument is read with the Health argument key for every task type.
        /// </summary>
        bool IsRestricted(ServerTask model, string restrictedTo, ReferenceCollection ids)
            => string.Equals(model.Arguments.Value<string>(Health.Arguments.RestrictedTo), restrictedTo) || ids.Any();

        bool VerifyEnvironmentAccess(ISinglePartitionPrincipal principal, string environmentId)
            => VerifyEnvironmentAccess(principal,
                string.IsNullOrWhiteSpace(environmentId)
                    ? new ReferenceCollection()
                    : new ReferenceCollection(environmentId));

        bool VerifyEnvironmentAccess(ISinglePartitionPrincipal principal, ReferenceCollection environments)
        {
            // Returns false without checking when no environment is named, so callers can tell
            // that no scope check ran.
            if (!environments.Any()) return false;

            if (environments.Any(e => !HasEnvironmentView(principal, e)))
            {
                principal.NotAllowed(Permission.EnvironmentView, "You must have permission to view all the environments.");
            }

            if (environments.Any(e => !HasMachineEdit(principal, e)))
            {
                principal.NotAllowed(Permission.SpaceEditMachines, "You must have permission to edit machines in all the environments.");
            }

            return true;
        }

        (bool, List<string>) VerifyMachineAccess(ISinglePartitionPrincipal principal, ReferenceCollection machineIds, IOctopusQueryExecutor queryExecutor)
        {
            // Each id is tried as a deployment target first, then as a worker. The returned list
            // gathers target environments only. An id matching neither is skipped, but any
            // non-empty input still returns true.
            List<string> environmentIds = new List<string>();
            if (!machineIds.Any()) return (false, environmentIds);

            foreach (var id in machineIds)
            {
                var machine = queryExecutor.Load<Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget>(id);
                                
                if(machine != null)
                {
                    environmentIds.AddRange(machine.EnvironmentIds);

                    // A target passes when the principal holds each permission in at least one of
                    // its environments. VerifyEnvironmentAccess, by contrast, requires all of
                    // them.
                    if (!machine.EnvironmentIds.Any(e => HasEnvironmentView(principal, e)))
                    {
                        principal.NotAllowed(Permission.EnvironmentView, "You must have permission to view at least one of the environments that this machine belongs to.");
                    }

                    if (!machine.EnvironmentIds.Any(e => HasMachineEdit(principal, e)))
                    {
                        principal.NotAllowed(Permission.SpaceEditMachines, "You must have permission to edit machines in at least one of the environments that this machine belongs to.");
                    }

                    continue;
                }

                var worker = queryExecutor.Load<Octopus.Core.Model.Machines.Workers.Worker>(id);

                if(worker != null && !HasWorkerEdit(principal))
                {
                    principal.NotAllowed(Permission.SpaceEditWorkers, "You must have permission to edit workers.");
                }
            }

            return (true, environmentIds);
        }

        void VerifyWorkerPoolAccess(ServerTask model, string environmentId, string workerPoolId, ISinglePartitionPrincipal principal, bool checksAlreadyDone)
            => VerifyWorkerPoolAccess(model,
                string.IsNullOrWhiteSpace(environmentId)
                    ? new ReferenceCollection()
                    : new ReferenceCollection(environmentId),
                string.IsNullOrWhiteSpace(workerPoolId)
                    ? new ReferenceCollection()
                    : new ReferenceCollection(workerPoolId),
                principal,
                checksAlreadyDone);

        void VerifyWorkerPoolAccess(ServerTask model, ReferenceCollection environmentIds, ReferenceCollection workerPoolIds, ISinglePartitionPrincipal principal, bool checksAlreadyDone)
        {
            // Skipped only when the task is not worker-scoped and either targets deployment
            // targets, names an environment, or earlier environment or machine checks already
            // ran; otherwise worker-edit rights are required.
            if (!IsRestricted(model, "Workers", workerPoolIds) && (IsRestricted(model, "DeploymentTargets", environmentIds) || checksAlreadyDone)) return;

            if (!HasWorkerEdit(principal))
            {
                principal.NotAllowed(Permission.SpaceEditWorkers, "You must have permission to edit workers.");
            }
        }

        /// <summary>
        /// Checks each cached deployment target for which AppliesToRoles matches. It stops after
        /// the first machine that fails either permission check.
        /// </summary>
        bool VerifyTargetRoleAccess(ISinglePartitionPrincipal principal, ReferenceCollection targetRoles, IOctopusQueryExecutor queryExecutor)
        {
            if (!targetRoles.Any()) return false;

            foreach (var machine in cache.ForReadingOnly.Get<Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget>(queryExecutor, null).Where(m => m.AppliesToRoles(targetRoles)))
            {
                var badMachine = false;
                if (!machine.EnvironmentIds.Any(e => HasEnvironmentView(principal, e)))
                {
                    principal.NotAllowed(Permission.EnvironmentView, "You must have permission to view at least one of the environments for each of the machines in the target role.");
                    badMachine = true;
                }

                if (!machine.EnvironmentIds.Any(e => HasMachineEdit(principal, e)))
                {
                    principal.NotAllowed(Permission.SpaceEditMachines, "You must have permission to edit all the machines in the target role.");
                    badMachine = true;
                }

                if (badMachine) break;
            }

            return true;
        }

        (bool, List<Permission>) VerifyTenantAccess(ReferenceCollection tenantIds)
        {
            // Performs no check itself. It only supplies SpaceEditMachines for the final
            // permutation check when tenants are named.
            var requiredPermissions = new List<Permission>();
            if (!tenantIds.Any()) return (false, requiredPermissions);
            requiredPermissions.Add(Permission.SpaceEditMachines);
            return (true, requiredPermissions);
        }

        bool HasEnvironmentView(ISinglePartitionPrincipal principal, string id)
            => principal.IsAuthorizedFor(Permission.EnvironmentView, id);

        /// <summary>
        /// Machine edit is checked for the environment together with a "tenants-*" tenant scope.
        /// </summary>
        bool HasMachineEdit(ISinglePartitionPrincipal principal, string id)
            => principal.IsAuthorizedFor(Permission.SpaceEditMachines, id, "tenants-*");

        /// <summary>
        /// Worker edit is checked without any environment or pool id.
        /// </summary>
        bool HasWorkerEdit(ISinglePartitionPrincipal principal)
            => principal.IsAuthorizedFor(Permission.SpaceEditWorkers);
    }
}
