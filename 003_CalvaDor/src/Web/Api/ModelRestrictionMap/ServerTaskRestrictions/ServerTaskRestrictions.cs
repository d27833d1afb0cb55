/*
 * Decides who may view, edit and cancel server tasks. ServerTaskRestrictions tells the scope
 * machinery which task fields hold the project, environment and tenant, and it registers the
 * view/edit restriction and the create restriction. ServerTaskViewAndEditRestriction records each
 * task's state before the change. CanUpdate uses that state to detect a move into Cancelling or
 * Canceled. For such a move it gathers every project, environment and tenant the task reaches,
 * including those reached through machine IDs and target roles in the task arguments. It then
 * requires TaskCancel plus any permissions the task type adds, across those scopes. Other updates
 * go through a Deploy check and then the base scope check.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using CalvaDor.MessageContracts;
using Octopus.Core.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.ConfigureLetsEncrypt;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap.ServerTaskRestrictions
{
    /// <summary>
    /// Scope map for ServerTask documents. The three expressions name the task fields that hold the
    /// project, environment and tenant IDs for scoped permission checks.
    /// </summary>
    public class ServerTaskRestrictions : DocumentRestrictions<ServerTask>
    {
        public ServerTaskRestrictions()
        {
            AddProjectScopeProperty(m => m.ProjectId);
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddTenantScopeProperty(m => m.TenantId);
            Add<ServerTaskViewAndEditRestriction>();
            Add<TaskCreateRestriction>();
        }
    }

    /// <summary>
    /// Scoped restriction for tasks. Its CanUpdate adds cancel-specific rules on top of the base
    /// scope check.
    /// </summary>
    public class ServerTaskViewAndEditRestriction : ScopeRestriction<ServerTask, ServerTaskRestrictions>
    {
        readonly ServerTaskRegistrations serverTaskRegistrations;
        readonly IFullTableCache cache;
        /// <summary>
        /// Holds each task's TaskState from before the current change, looked up by task ID.
        /// CanUpdate uses it to tell a real state transition from a save that leaves the state as
        /// it was.
        /// </summary>
        readonly RestrictionDataModificationStore<ServerTask, TaskState, TaskStateGetter> taskStateDataModificationStore;

        public ServerTaskViewAndEditRestriction(
            ServerTaskRestrictions modelScopes, 
            RestrictionSqlClause restrictionSqlClause, 
            Lazy<ModelAuthorizer> modelAuthorizer,
            ServerTaskRegistrations serverTaskRegistrations,
            IFullTableCache cache,
            RestrictionDataModificationStore<ServerTask, TaskState, TaskStateGetter> taskStateDataModificationStore,
            ScopeRestrictionDataGetter<ServerTask, ServerTaskRestrictions> scopedValuesGetter,
            RestrictionDataModificationStore<ServerTask, ScopeRestrictionUnmodifiedData, ScopeRestrictionDataGetter<ServerTask, ServerTaskRestrictions>> dataModificationStore) : base(modelScopes, restrictionSqlClause, modelAuthorizer, scopedValuesGetter, dataModificationStore)
        {
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.cache = cache;
            this.taskStateDataModificationStore = taskStateDataModificationStore;
            // TaskView fills the first slot and TaskEdit the second; the last two slots get
            // Permission.None.
            Initialise(Permission.TaskView, Permission.TaskEdit, Permission.None, Permission.None);
        }

        public override Permission[] GetPermissions()
        {
            // TaskCancel is put ahead of the base permissions, so the permissions this restriction
            // reports include the cancel permission that CanUpdate checks.
            return new[] {Permission.TaskCancel}.Concat(base.GetPermissions()).ToArray();
        }

        public override void CaptureUnmodifiedData(ServerTask model)
        {
            // Records the earlier task state before the base scope data is kept. Without it,
            // GetUnmodifiedDataFor in CanUpdate would have no earlier state to compare against.
            taskStateDataModificationStore.KeepUnmodifiedDataFor(model);
            base.CaptureUnmodifiedData(model);
        }

        /// <summary>
        /// When a task is moved into a cancelling or cancelled state, the principal needs the cancel permission,
        /// plus any permissions the task type requires, for at least one combination of the projects,
        /// environments and tenants that the task touches.
        /// </summary>
        public override RestrictionResult CanUpdate(ServerTask model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var taskState = taskStateDataModificationStore.GetUnmodifiedDataFor(model.Id, queryExecutor);
            // Only a change of state counts. Moving from any other state to Cancelling, or from
            // Cancelling to Canceled, runs the cancel check. Saving a task that is already
            // Canceled as Canceled skips it and goes on to the normal checks.
            if (model.State != taskState && (model.State == TaskState.Cancelling || model.State == TaskState.Canceled))
            {
                var (projectIds, environmentIds, tenantScopes) = ExtractDataFromModel(serverTaskRegistrations, model, cache, queryExecutor);
                // The cancel path returns here, so neither the Deploy check nor base.CanUpdate
                // runs for it.
                return PermissionPermutationChecks.IsAuthorizedForAnyPermutationsOfTheseScopes(
                    principal,
                    GetAdditionalPermissions(serverTaskRegistrations, model).Concat(new[] {Permission.TaskCancel}).ToHashSet(),
                    projectIds,
                    environmentIds,
                    tenantScopes);
            }

            // Applies to non-cancel updates of tasks named Deploy. The principal must also hold
            // DeploymentCreate for the task's own project and environment. When the task has no
            // tenant, the string "tenants-*" is passed in place of the tenant ID.
            if (model.Name == "Deploy")
            {
                var deployAuth = principal.CheckAuthorizedFor(Permission.DeploymentCreate, model.ProjectId, model.EnvironmentId, model.TenantId ?? "tenants-*");
                if (!deployAuth.IsAuthorized)
                    return RestrictionResult.Veto(Permission.DeploymentCreate, deployAuth.HelpText);
            }

            // Ends with the standard TaskView/TaskEdit scope check against the task's own fields.
            return base.CanUpdate(model, principal, queryExecutor);
        }
        /// <summary>
        /// Lists the permissions a cancel needs on top of TaskCancel, chosen by task name. Any name
        /// not listed yields nothing. Because this is an iterator, the arguments are fetched only
        /// when the result is enumerated. Each cast assumes the argument type registered for that
        /// task name.
        /// </summary>
        public static IEnumerable<Permission> GetAdditionalPermissions(ServerTaskRegistrations serverTaskRegistrations, ServerTask model)
        {
            var (_, args) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
            switch (model.Name)
            {
                case "Health":
                {
                    yield return Permission.MachineEdit;
                    break;
                }
                case "Upgrade":
                {
                    var upgradeTaskArgs = (UpgradeTaskArguments) args;
                    // An Upgrade task with an empty MachineIds list needs no extra permission.
                    if (!upgradeTaskArgs.MachineIds.Any())
                        yield break;
                    
                    yield return Permission.MachineEdit;
                    break;
                }
                case "UpdateCalamari":
                {
                    // Same rule as Upgrade: MachineEdit only when machine IDs are listed.
                    var upgradeTaskArgs = (UpdateCalamariTaskArguments)args;
                    if (!upgradeTaskArgs.MachineIds.Any())
                        yield break;
                    
                    yield return Permission.MachineEdit;
                    break;
                }
                case "AdHocScript":
                {
                    var adhocScriptArgs = (ScriptTaskArguments) args;

                    // Listed machine IDs and listed target roles each yield MachineEdit. A script
                    // with neither yields nothing.
                    if (adhocScriptArgs.MachineIds.Any())
                         yield return Permission.MachineEdit;

                    if (!adhocScriptArgs.TargetRoles.Any())
                        yield break;

                    yield return Permission.MachineEdit;
                    break;
                }
                case "ConfigureLetsEncrypt":
                {
                    // Cancelling a ConfigureLetsEncrypt task needs AdministerSystem.
                    yield return Permission.AdministerSystem;
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the scope sets used for the cancel check. It starts from the task's stored
        /// project, environment and tenant, then widens the environment and tenant sets from the
        /// arguments of machine-bound task types. The project set is never widened. A null task
        /// field still puts a null entry into its set.
        /// </summary>
        public static (HashSet<string> projectIds, HashSet<string> environmentIds, HashSet<string> tenantIds) ExtractDataFromModel(ServerTaskRegistrations serverTaskRegistrations, ServerTask model, IFullTableCache cache, IOctopusQueryExecutor queryExecutor)
        {
            // By default we store the project, env and tenant IDs with the task, however not all tasks are created with that info, so we may need to extract it from the args
            var projectIds = new HashSet<string> {model.ProjectId};
            // The sets are passed by reference to the Translate helpers, which add to them in
            // place.
            var environmentIds = new HashSet<string> {model.EnvironmentId};
            var tenantIds = new HashSet<string> {model.TenantId};
            var (_, args) = serverTaskRegistrations.GetControllerAndArgumentsForTask(model);
            switch (model.Name)
            {
                case "Health":
                {
                    var healthTaskArgs = (HealthCheckTaskArguments) args;
                    if (healthTaskArgs.MachineIds.Any())
                        TranslateMachineIds(cache, queryExecutor, healthTaskArgs.MachineIds, environmentIds, tenantIds);

                    break;
                }
                case "Upgrade":
                {
                    var upgradeTaskArgs = (UpgradeTaskArguments) args;
                    if (upgradeTaskArgs.MachineIds.Any())
                        TranslateMachineIds(cache, queryExecutor, upgradeTaskArgs.MachineIds, environmentIds, tenantIds);                        

                    break;
                }
                case "UpdateCalamari":
                {
                    var upgradeCalamariTaskArgs = (UpdateCalamariTaskArguments)args;
                    if (upgradeCalamariTaskArgs.MachineIds.Any())
                        TranslateMachineIds(cache, queryExecutor, upgradeCalamariTaskArgs.MachineIds, environmentIds, tenantIds);

                    break;
                }
                case "AdHocScript":
                {
                    var adhocScriptArgs = (ScriptTaskArguments) args;
                    // Ad hoc scripts first add their explicit environment and tenant IDs, then the
                    // ones derived from machines and target roles.
                    environmentIds.AddRange(adhocScriptArgs.EnvironmentIds);
                    tenantIds.AddRange(adhocScriptArgs.TenantIds);
                    var machineIds = adhocScriptArgs.MachineIds;
                    if (machineIds.Any())
                        TranslateMachineIds(cache, queryExecutor, machineIds, environmentIds, tenantIds);

                    var targetRoleIds = adhocScriptArgs.TargetRoles;
                    if (targetRoleIds.Any())
                        TranslateTargetRoles(cache, queryExecutor, targetRoleIds, environmentIds, tenantIds);

                    break;
                }
            }

            // For task names not matched above, only the stored fields are returned.
            return (projectIds, environmentIds, tenantIds);
        }

        /// <summary>
        /// Adds the environments and tenants of each listed machine to the given sets. A machine ID
        /// not found in the cache is skipped. Tenant tags on a machine become tenant IDs through
        /// TenantTagResolver. The resolver call is wrapped with Memoize.
        /// </summary>
        public static void TranslateMachineIds(IFullTableCache cache, IOctopusQueryExecutor queryExecutor, ReferenceCollection machineIds, HashSet<string> environmentIds, HashSet<string> tenantIds)
        {
            // Tenants and machines are read through AsUserWithAllPermissions rather than the
            // caller's executor.
            var tenants = cache.ForReadingOnly.Get<Tenant>(queryExecutor.AsUserWithAllPermissions());
            var tenantTagResolver = new TenantTagResolver(tenants);
            var knownTenantTags = new Func<string, string[]>(tenantTagId => tenantTagResolver.Resolve(tenantTagId)).Memoize(); 
            // The machine dictionary is built on the first lookup, inside the loop. An empty
            // machineIds list therefore never loads the machines.
            var machineLookup = new Lazy<Dictionary<string, DeploymentTarget>>(() =>
                cache.ForReadingOnly.Get<DeploymentTarget>(queryExecutor.AsUserWithAllPermissions()).ToDictionary(m => m.Id, m => m));
            foreach (var machineId in machineIds)
            {
                if (machineLookup.Value.TryGetValue(machineId, out var machineModel))
                {
                    environmentIds.AddRange(machineModel.EnvironmentIds);
                    // Tenant IDs and tenant tags are each added only when the machine has a
                    // non-empty list.
                    if (!machineModel.TenantIds.IsNullOrEmpty())
                        tenantIds.AddRange(machineModel.TenantIds);
                    if (!machineModel.TenantTags.IsNullOrEmpty())
                    {
                        tenantIds.AddRange(machineModel.TenantTags.SelectMany(knownTenantTags));
                    }
                }
            }
        }

        /// <summary>
        /// Adds the environments and tenants of every cached machine for which AppliesToRoles
        /// returns true for the given roles. Tenant tags are resolved one call at a time, without
        /// memoizing.
        /// </summary>
        public static void TranslateTargetRoles(IFullTableCache cache, IOctopusQueryExecutor queryExecutor, ReferenceCollection targetRoleIds, HashSet<string> environmentIds, HashSet<string> tenantIds)
        {
            var targetRoles = new ReferenceCollection(targetRoleIds);
            // This query is lazy and is enumerated once for environments, once for tenants and
            // once for tenant tags.
            var machinesWithARole = cache.ForReadingOnly.Get<DeploymentTarget>(queryExecutor.AsUserWithAllPermissions()).Where(m => m.AppliesToRoles(targetRoles));
            var tenantTagResolver = new TenantTagResolver(cache.ForReadingOnly.Get<Tenant>(queryExecutor.AsUserWithAllPermissions()));

            environmentIds.AddRange(machinesWithARole.SelectMany(m => m.EnvironmentIds));
            tenantIds.AddRange(machinesWithARole.SelectMany(m => m.TenantIds));
            // Only machines with tenant tags are resolved here. Each tag can expand to several
            // tenant IDs.
            tenantIds.AddRange(machinesWithARole.Where(m => !m.TenantTags.IsNullOrEmpty()).SelectMany(m => m.TenantTags).SelectMany(t => tenantTagResolver.Resolve(t)));
        }
    }
}
