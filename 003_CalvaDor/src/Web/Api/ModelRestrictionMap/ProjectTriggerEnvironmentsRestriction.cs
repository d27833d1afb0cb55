/*
 * Vetoes creating, updating or deleting a project trigger when the environments or tenants it
 * targets, before or after the change, fall outside what is allowed. The stored trigger's ids are
 * kept through RestrictionDataModificationStore with ModelLoadTimeIdsGetter, and Validate picks a
 * check by action type. AutoDeploy triggers compare environment ids against the cached environment
 * list. DeployLatestRelease and DeployNewRelease triggers require DeploymentCreate for the old and
 * new environment, project and tenant combinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ProjectTriggerEnvironmentsRestriction : Restriction<ProjectTrigger>
    {
        /// <summary>
        /// Holds the pre-change ids for each trigger. CaptureUnmodifiedData writes them and
        /// Validate reads them by trigger id.
        /// </summary>
        readonly RestrictionDataModificationStore<ProjectTrigger, ModelLoadTimeIds, ModelLoadTimeIdsGetter>
            dataModificationStore;

        /// <summary>
        /// Supplies the DeploymentEnvironment table that CompareIds treats as the set of known
        /// environment ids.
        /// </summary>
        private readonly IFullTableCache cache;

        /// <summary>
        /// Veto text for CanCreate. The delete and modify messages differ only in their first
        /// sentence.
        /// </summary>
        public const string PermissionErrorOnCreateMessage =
            "You are attempting to add a project trigger with either " +
            "environments or tenants you do not have permissions for. " +
            "Ask your Octopus Administrator to grant access to the " +
            "missing environments and tenants. Otherwise ask someone with " +
            "the required permissions to change the trigger on your behalf.";

        public const string PermissionErrorOnDeleteMessage =
            "You are attempting to remove a project trigger with either " +
            "environments or tenants you do not have permissions for. " +
            "Ask your Octopus Administrator to grant access to the " +
            "missing environments and tenants. Otherwise ask someone with " +
            "the required permissions to change the trigger on your behalf.";    
        
        public const string PermissionErrorOnModifyMessage =
            "You are attempting to modify a project trigger which will either add or remove environments or tenants that you do not have permissions for. " +
            "Ask your Octopus Administrator to grant access to the " +
            "missing environments and tenants. Otherwise ask someone with " +
            "the required permissions to change the trigger on your behalf.";

        public ProjectTriggerEnvironmentsRestriction(
            RestrictionDataModificationStore<ProjectTrigger, ModelLoadTimeIds, ModelLoadTimeIdsGetter>
                dataModificationStore, IFullTableCache cache)
        {
            this.dataModificationStore = dataModificationStore;
            this.cache = cache;
        }

        public override void CaptureUnmodifiedData(ProjectTrigger model)
        {
            // Records the trigger's ids before an edit so that Validate can also check the old
            // environments and tenants.
            dataModificationStore.KeepUnmodifiedDataFor(model);
        }

        /// <summary>
        /// All three operations share Validate and differ only in the veto message. The AutoDeploy
        /// path builds its own messages instead.
        /// </summary>
        public override RestrictionResult CanCreate(ProjectTrigger model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(model, principal, PermissionErrorOnCreateMessage, queryExecutor);
        }

        public override RestrictionResult CanUpdate(ProjectTrigger model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(model, principal, PermissionErrorOnModifyMessage, queryExecutor);
        }

        public override RestrictionResult CanDelete(ProjectTrigger model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(model, principal, PermissionErrorOnDeleteMessage, queryExecutor);
        }

        RestrictionResult Validate(ProjectTrigger model, ISinglePartitionPrincipal principal, string vetoMsg, IOctopusQueryExecutor queryExecutor)
        {
            // A null Id means nothing is stored yet, so asTheyWere stays null and only the
            // incoming state is checked.
            var asTheyWere = model.Id == null ? null : dataModificationStore.GetUnmodifiedDataFor(model.Id, queryExecutor);

            // Action types other than the three below fall through to Allow, as does an AutoDeploy
            // trigger whose filter is not a MachineFilter.
            switch (model.Action.ActionType)
            {
                case TriggerActionType.AutoDeploy:
                    if (model.Filter is MachineFilter filter)
                    {
                        return CompareIds(filter.EnvironmentIds, asTheyWere?.EnvironmentIds, queryExecutor);
                    }
                    break;

                case TriggerActionType.DeployLatestRelease:
                    if (!CheckPermissionsOnDeployLatestRelease(principal, asTheyWere, model))
                    {
                        return RestrictionResult.Veto(vetoMsg);
                    }
                    break;

                case TriggerActionType.DeployNewRelease:
                    if (!CheckPermissionsOnDeployNewRelease(principal, asTheyWere, model))
                    {
                        return RestrictionResult.Veto(vetoMsg);
                    }
                    break;
            }

            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Works only on environment ids and takes no principal. Example: load-time [E1, E2],
        /// current [E2, E3], cache [E2, E3]. E1 was dropped and is missing from the cache, so the
        /// removal is vetoed; if the cache held E1, the removal would pass.
        /// </summary>
        RestrictionResult CompareIds(ReferenceCollection currentEnvIds, List<string> loadTimeIds, IOctopusQueryExecutor queryExecutor)
        {
            var actualIds = cache.ForReadingOnly.Get<DeploymentEnvironment>(queryExecutor).Select(x => x.Id).ToList();
            // A new trigger has no load-time ids, so only the add check applies.
            if (loadTimeIds != null)
            {
                var removingTheseIds = loadTimeIds.Except(currentEnvIds).Except(actualIds).ToList();
                if (removingTheseIds.Any())
                {
                    var readableIds = removingTheseIds.ReadableJoin("and");
                    return RestrictionResult.Veto($"You are attempting to remove environments that you do not have permission to view ({readableIds}).");
                }
            }
            // Every current id must appear in the cached list, including ids the trigger already
            // had, so an unchanged id missing from the cache still vetoes.
            var addingTheseIds = (currentEnvIds.Except(actualIds)).ToList();

            if (addingTheseIds.Any())
            {
                var readabletIds = addingTheseIds.ReadableJoin("and");
                return RestrictionResult.Veto($"You are attempting to add or modify environments that you do not have permission to view ({readabletIds}).");
            }

            return RestrictionResult.Allow();
        }

        bool CheckPermissionsOnDeployLatestRelease(ISinglePartitionPrincipal principal, ModelLoadTimeIds asTheyWere, ProjectTrigger currentModel)
        {
            // The cast needs the action to be a DeployLatestReleaseAction. Validate guarantees
            // this only through the action type.
            var actionAsItWillBe = (DeployLatestReleaseAction)currentModel.Action;
            // Every tenant the trigger had is checked in the old state.
            var tenantsAsTheyWere = asTheyWere?.TenantIds.ToList();
            var tenantsAsTheyWillBe = actionAsItWillBe.TenantIds.ToList();

            bool AsItWasCheck() => CheckIfAuthorizedForDeploymentCreate(principal, currentModel.ProjectId, asTheyWere.EnvironmentIds, tenantsAsTheyWere);
            bool AsItWillBeCheck() => CheckIfAuthorizedForDeploymentCreate(principal, currentModel.ProjectId, new List<string> { actionAsItWillBe.SourceEnvironmentId, actionAsItWillBe.DestinationEnvironmentId }, tenantsAsTheyWillBe);

            // For a new trigger only the future state is checked. Otherwise both checks must pass,
            // and && skips the future check when the old one fails.
            return asTheyWere == null ? AsItWillBeCheck() : AsItWasCheck() && AsItWillBeCheck();
        }

        bool CheckPermissionsOnDeployNewRelease(ISinglePartitionPrincipal principal, ModelLoadTimeIds asTheyWere, ProjectTrigger currentModel)
        {
            // DeployNewRelease targets a single environment, so the future state goes through the
            // string overload, while the old state uses the stored list.
            var typedResourceAction = (DeployNewReleaseAction)currentModel.Action;
            var tenantsAsTheyWere = asTheyWere?.TenantIds.ToList();
            var tenantsAsTheyWillBe = typedResourceAction.TenantIds.ToList();

            bool AsItWasCheck() => CheckIfAuthorizedForDeploymentCreate(principal, currentModel.ProjectId, asTheyWere.EnvironmentIds, tenantsAsTheyWere);
            bool AsItWillBeCheck() => CheckIfAuthorizedForDeploymentCreate(principal, currentModel.ProjectId, typedResourceAction.EnvironmentId, tenantsAsTheyWillBe);

            return asTheyWere == null ? AsItWillBeCheck() : AsItWasCheck() && AsItWillBeCheck();
        }

        /// <summary>
        /// Returns true only when DeploymentCreate holds for every environment with this project
        /// and each tenant, or with the literal scope "tenants-*" when there are no tenants. An
        /// empty environment list passes, since All and the untouched flag both stay true.
        /// </summary>
        bool CheckIfAuthorizedForDeploymentCreate(ISinglePartitionPrincipal principal, string projectId, List<string> environmentIds, List<string> tenantIds = null)
        {
            // if there are no tenants linked to the trigger, or we aren't restricting on tenants,
            // then we only care about environments
            if (tenantIds == null || !tenantIds.Any())
            {
                return environmentIds.All(envId => principal.IsAuthorizedFor(Permission.DeploymentCreate,
                            envId,
                            projectId,
                            "tenants-*")
                    );
            }

            // if there are environments and tenants restricted, then the project trigger should be linked to only a ss
            // few environments and tenants (so running a loop shouldn't be too bad)
            var allowed = true;
            // Example: environments [E1, E2] and tenants [T1, T2] make up to four calls, one per
            // pair. All stops at the first refused tenant for an environment, but the loop still
            // visits every environment.
            foreach (var envId in environmentIds)
            {
                allowed &= tenantIds.All(tenantId => principal.IsAuthorizedFor(Permission.DeploymentCreate,
                        envId,
                        projectId,
                        tenantId));
            }

            return allowed;
        }

        /// <summary>
        /// Without tenants this makes one call with "tenants-*". With tenants it makes a single
        /// call that passes the environment, project and all tenant ids together as scopes, for
        /// example [E1, Projects-1, T1, T2], rather than one call per tenant.
        /// </summary>
        bool CheckIfAuthorizedForDeploymentCreate(ISinglePartitionPrincipal principal, string projectId, string environmentId, List<string> tenantIds = null)
        {
            // if there are no tenants linked to the trigger, or we aren't restricting on tenants,
            // then we only care about environments
            if (tenantIds == null || !tenantIds.Any())
            {
                return principal.IsAuthorizedFor(Permission.DeploymentCreate, 
                        environmentId, 
                        projectId, 
                        "tenants-*");
            }
            
            // now that we see it's restricted to tenants, check all permissions at once via the scopes
            return principal.IsAuthorizedFor(Permission.DeploymentCreate, new[] { environmentId, projectId }.Concat(tenantIds).ToArray());
        }
    }
}
