/*
 * Vetoes creating, updating or deleting a runbook webhook trigger unless the principal may run the
 * trigger's project against every environment and tenant it names. Create checks only the incoming
 * trigger. Update and delete first load the stored version through the unmodified-data provider,
 * and then both the stored and the incoming environment/tenant sets must pass. A set passes when
 * DeploymentCreate alone, or RunbookRunCreate alone, authorizes it for the project. With no
 * tenants listed, each environment is checked for any tenant; otherwise every environment-tenant
 * pair is checked.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WebhookTriggers;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WebhookTriggers;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Enforces that a principal cannot modify a Runbook Webhook Trigger to reference an environment/tenant pair they are not authorized to use.
    /// </summary>
    [ApplicableSpacePermissions(
        Permission.RunbookRunCreate,
        PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class RunbookWebhookTriggerEnvironmentsRestriction : SpaceDocumentRestriction<RunbookWebhookTrigger>
    {
        /// <summary>
        /// Supplies the stored copy of a trigger, so update and delete can check the environments
        /// and tenants it had before the change.
        /// </summary>
        readonly UnmodifiedDataProvider<RunbookWebhookTrigger, RunbookWebhookTriggerId> unmodifiedDataProvider;

        /// <summary>
        /// Veto reason for CanCreate; each of the three messages is passed to Validate by exactly
        /// one Can* method.
        /// </summary>
        public const string PermissionErrorOnCreateMessage =
            "You are attempting to add a runbook webhook trigger with either environments or tenants you do not have permissions for. " +
            "Ask your Octopus Administrator to grant access to the missing environments and tenants. " +
            "Otherwise ask someone with the required permissions to change the trigger on your behalf.";

        /// <summary>
        /// Veto reason for CanDelete.
        /// </summary>
        public const string PermissionErrorOnDeleteMessage =
            "You are attempting to remove a runbook webhook trigger with either environments or tenants you do not have permissions for. " +
            "Ask your Octopus Administrator to grant access to the missing environments and tenants. " +
            "Otherwise ask someone with the required permissions to change the trigger on your behalf.";

        /// <summary>
        /// Veto reason for CanUpdate, worded to cover environments or tenants being added as well
        /// as removed.
        /// </summary>
        public const string PermissionErrorOnModifyMessage =
            "You are attempting to modify a runbook webhook trigger which will either add or remove environments or tenants that you do not have permissions for. " +
            "Ask your Octopus Administrator to grant access to the missing environments and tenants. " +
            "Otherwise ask someone with the required permissions to change the trigger on your behalf.";

        public RunbookWebhookTriggerEnvironmentsRestriction(UnmodifiedDataProvider<RunbookWebhookTrigger, RunbookWebhookTriggerId> unmodifiedDataProvider)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
        }

        public override RestrictionResult CanCreate(RunbookWebhookTrigger model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // No stored record is passed, so Validate runs only the check on the incoming
            // environments and tenants.
            return Validate(model, principal, PermissionErrorOnCreateMessage);
        }

        public override RestrictionResult CanUpdate(RunbookWebhookTrigger model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Loads the stored trigger through the same query executor, so the old set is checked
            // as well: a user must be allowed on both the old set and the new set.
            var unmodified = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            return Validate(model, principal, PermissionErrorOnModifyMessage, unmodified);
        }

        public override RestrictionResult CanDelete(RunbookWebhookTrigger model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Delete checks the stored trigger and also the model being deleted, so both sets must
            // pass before removal is allowed.
            var unmodified = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            return Validate(model, principal, PermissionErrorOnDeleteMessage, unmodified);
        }

        /// <summary>
        /// Folds the one or two set checks into a single result; the same vetoMsg is returned
        /// whichever set failed.
        /// </summary>
        RestrictionResult Validate(RunbookWebhookTrigger model,
            ISpacePartitionPrincipal principal,
            string vetoMsg,
            RunbookWebhookTrigger? unmodified = null)
        {
            // On update or delete, every tenant the trigger had is checked against the old
            // environments; for a create there is no old record and this stays null.
            var tenantsAsTheyWere = unmodified?.TenantIds.ToList();
            // An empty list here later means the check is made for any tenant, not per tenant.
            var tenantsAsTheyWillBe = model.TenantIds.ToList();

            // Checks the stored environments with the stored tenants, so a user cannot strip
            // access they never held.
            bool AsItWasCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(
                    principal,
                    model.ProjectId,
                    unmodified!.EnvironmentIds,
                    tenantsAsTheyWere);

            bool AsItWillBeCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(
                    principal,
                    model.ProjectId,
                    model.EnvironmentIds,
                    tenantsAsTheyWillBe);

            // With a stored record, && short-circuits: if the old set fails, the new set is never
            // checked. Example: a trigger moved from Dev to Prod needs rights on Dev (old) and on
            // Prod (new).
            var okToContinue = unmodified == null
                ? AsItWillBeCheck()
                : AsItWasCheck() && AsItWillBeCheck();

            return okToContinue
                ? RestrictionResult.Allow()
                : RestrictionResult.Veto(vetoMsg);
        }

        /// <summary>
        /// Passes only if DeploymentCreate covers every environment. Example: 2 environments and 3
        /// tenants make 6 checks, and All stops at the first denial. An empty environment list
        /// passes, because All over no items is true.
        /// </summary>
        bool CheckIfAuthorizedForDeploymentCreate(
            ISpacePartitionPrincipal principal,
            ProjectId projectId,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId>? tenantIds = null)
        {
            var environmentList = environmentIds.ToList();
            var tenantList = tenantIds?.ToList();

            if (tenantList == null || tenantList.Count == 0)
            {
                return environmentList.All(envId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.DeploymentCreate), envId)
                        .ForProject(projectId)
                        .ForAnyTenant()
                        .CheckIfIsAuthorized());
            }

            return environmentList.All(envId =>
                tenantList.All(tenantId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.DeploymentCreate), envId)
                        .ForProject(projectId)
                        .ForTenant(tenantId)
                        .CheckIfIsAuthorized()));
        }

        /// <summary>
        /// Same walk as the DeploymentCreate check, but with RunbookRunCreate.
        /// </summary>
        bool CheckIfAuthorizedForRunbookExecute(
            ISpacePartitionPrincipal principal,
            ProjectId projectId,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId>? tenantIds = null)
        {
            var environmentList = environmentIds.ToList();
            var tenantList = tenantIds?.ToList();

            if (tenantList == null || tenantList.Count == 0)
            {
                return environmentList.All(envId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.RunbookRunCreate), envId)
                        .ForProject(projectId)
                        .ForAnyTenant()
                        .CheckIfIsAuthorized());
            }

            return environmentList.All(envId =>
                tenantList.All(tenantId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.RunbookRunCreate), envId)
                        .ForProject(projectId)
                        .ForTenant(tenantId)
                        .CheckIfIsAuthorized()));
        }

        /// <summary>
        /// Either permission alone must cover the whole set. Rights split across the two
        /// permissions fail both checks, for example DeploymentCreate only for Dev and
        /// RunbookRunCreate only for Prod. The lists are built once here, so the inner checks do
        /// not re-enumerate the caller's sequences.
        /// </summary>
        bool CheckIfAuthorizedForCommonExecutionPermissions(
            ISpacePartitionPrincipal principal,
            ProjectId projectId,
            IEnumerable<DeploymentEnvironmentId> environmentIds,
            IEnumerable<TenantId>? tenantIds = null)
        {
            var environmentList = environmentIds.ToList();
            var tenantList = tenantIds?.ToList();

            return CheckIfAuthorizedForDeploymentCreate(principal, projectId, environmentList, tenantList)
                || CheckIfAuthorizedForRunbookExecute(principal, projectId, environmentList, tenantList);
        }

        /// <summary>
        /// A null environment id is not skipped; the permission is checked with an all-environments
        /// scope instead of a single environment.
        /// </summary>
        PermissionsQueryBuilderWithScope ApplyEnvironmentScope(PermissionsScopeQueryBuilder builder, DeploymentEnvironmentId environmentId)
        {
            return environmentId != null
                ? builder.ForEnvironment(environmentId)
                : builder.ForAllEnvironments();
        }
    }
}
