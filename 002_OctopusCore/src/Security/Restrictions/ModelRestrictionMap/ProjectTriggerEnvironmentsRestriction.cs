/*
 * Decides whether a caller may create, update or delete a project trigger, based on the
 * environments and tenants the trigger targets. Update and delete load the stored trigger and
 * reduce it to a ModelLoadTimeIds snapshot, so both the stored targets and the proposed targets
 * are checked. Create checks only the proposed targets. Validate branches on the trigger's action
 * type. Auto-deploy filters go through the id access evaluator, deploy and runbook actions need
 * DeploymentCreate or RunbookRunCreate for each environment and tenant pair, and create-release
 * needs ReleaseCreate. Any other action type is allowed.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using ProjectTrigger = Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// The attribute names DeploymentCreate and RunbookRunCreate with environment, project and
    /// tenant scoping. These are the two permissions that the checks below query for each
    /// environment and tenant.
    /// </summary>
    [ApplicableSpacePermissions(Permission.DeploymentCreate, Permission.RunbookRunCreate, PermissionScoping.Environments | PermissionScoping.Projects | PermissionScoping.Tenants)]
    public class ProjectTriggerEnvironmentsRestriction : SpaceDocumentRestriction<ProjectTrigger>
    {
        /// <summary>
        /// Built once in the constructor from the environment, project and tenant stores. Each
        /// CompareIds call binds it to the current query executor through WithEnvironments.
        /// </summary>
        readonly IIdAccessEvaluator idAccessEvaluator;
        /// <summary>
        /// Veto text for updates. Triggers whose auto-deploy path goes through CompareIds do not
        /// use these three messages, because CompareIds vetoes with the evaluator's own errors.
        /// </summary>
        public const string PermissionErrorOnModifyMessage = "You are attempting to modify a project trigger which will either add or remove environments or tenants that you do not have permissions for. Ask your Octopus Administrator to grant access to the missing environments and tenants. Otherwise ask someone with the required permissions to change the trigger on your behalf.";
        public const string PermissionErrorOnDeleteMessage = "You are attempting to remove a project trigger with either environments or tenants you do not have permissions for. Ask your Octopus Administrator to grant access to the missing environments and tenants. Otherwise ask someone with the required permissions to change the trigger on your behalf.";
        public const string PermissionErrorOnCreateMessage = "You are attempting to add a project trigger with either environments or tenants you do not have permissions for. Ask your Octopus Administrator to grant access to the missing environments and tenants. Otherwise ask someone with the required permissions to change the trigger on your behalf.";
        /// <summary>
        /// Supplies the trigger as it is stored. Update and delete use it to check the targets
        /// before the change, not only the submitted ones.
        /// </summary>
        readonly UnmodifiedDataProvider<ProjectTrigger, string> unmodifiedDataProvider;

        public ProjectTriggerEnvironmentsRestriction(
            UnmodifiedDataProvider<ProjectTrigger, string> unmodifiedDataProvider,
            IDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
            this.idAccessEvaluator = IdAccessEvaluator<StaticDeploymentEnvironment>.Create(deploymentEnvironmentDocumentStore, projectDocumentStore, tenantDocumentStore);
        }

        public override RestrictionResult CanCreate(ProjectTrigger model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Passes no load-time ids, so only the proposed targets are checked, and CompareIds
            // receives a null existing list.
            return Validate(model, principal, PermissionErrorOnCreateMessage, queryExecutor, null);
        }

        public override RestrictionResult CanUpdate(ProjectTrigger model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The stored trigger is loaded first so that removing an environment or tenant the
            // caller cannot access is caught, and not just adding one.
            var unmodifiedModel = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            var idsLoadTimeData = ModelLoadTimeIdsGetter.ModelLoadTimeData(unmodifiedModel);
            return Validate(model, principal, PermissionErrorOnModifyMessage, queryExecutor, idsLoadTimeData);
        }

        public override RestrictionResult CanDelete(ProjectTrigger model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Delete checks the stored state as well as the passed model, so a trigger that
            // targets an inaccessible environment or tenant cannot be removed by a caller lacking
            // access to it.
            var unmodifiedModel = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            var idsLoadTimeData = ModelLoadTimeIdsGetter.ModelLoadTimeData(unmodifiedModel);
            return Validate(model, principal, PermissionErrorOnDeleteMessage, queryExecutor, idsLoadTimeData);
        }

        /// <summary>
        /// Returns the veto for the trigger's action type. Action types not listed fall through to
        /// Allow, and so do AutoDeploy triggers whose filter is not a MachineFilter.
        /// </summary>
        RestrictionResult Validate(ProjectTrigger model, ISpacePartitionPrincipal principal, string vetoMsg, IOctopusQueryExecutor queryExecutor, ModelLoadTimeIds? unmodifiedData)
        {
            switch (model.Action.ActionType)
            {
                case TriggerActionType.AutoDeploy:
                {
                    // Only a MachineFilter carries environment ids on this path. The old ids come
                    // from unmodifiedData, which is null on create.
                    if (model.Filter is MachineFilter proposedTypedFilter)
                    {
                        return CompareIds(proposedTypedFilter.EnvironmentIds, unmodifiedData?.EnvironmentIds, queryExecutor);
                    }

                    break;
                }
                case TriggerActionType.DeployLatestRelease:
                {
                    // Each Check method casts model.Action to the class that matches ActionType.
                    // An action whose runtime type disagrees with ActionType throws
                    // InvalidCastException instead of producing a veto.
                    var perm = CheckPermissionsOnDeployLatestRelease(principal, unmodifiedData, model);

                    if (!perm)
                    {
                        return RestrictionResult.Veto(vetoMsg);
                    }

                    break;
                }
                case TriggerActionType.DeployNewRelease:
                {
                    var perm = CheckPermissionsOnDeployNewRelease(principal, unmodifiedData, model);

                    if (!perm)
                    {
                        return RestrictionResult.Veto(vetoMsg);
                    }

                    break;
                }
                case TriggerActionType.RunRunbook:
                {
                    var perm = CheckPermissionsOnRunRunbook(principal, unmodifiedData, model);

                    if (!perm)
                    {
                        return RestrictionResult.Veto(vetoMsg);
                    }

                    break;
                }
                case TriggerActionType.CreateRelease:
                {
                    var perm = CheckPermissionsOnCreateRelease(principal, unmodifiedData, model);

                    if (!perm)
                    {
                        return RestrictionResult.Veto(vetoMsg);
                    }

                    break;
                }
            }

            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Runs three evaluator checks on the proposed ids and, for updates and deletes, on the
        /// existing ids as well. If any check returns a message, the result is a veto whose text is
        /// the messages joined with "and". Otherwise the trigger is allowed.
        /// </summary>
        RestrictionResult CompareIds(ReferenceCollection<DeploymentEnvironmentId> proposedEnvironmentIds, List<DeploymentEnvironmentId>? loadTimeEnvironmentIds, IOctopusQueryExecutor queryExecutor)
        {
            var evaluator = idAccessEvaluator.WithEnvironments(queryExecutor);
            // The evaluator takes arrays of the ids' underlying values, so both collections are
            // unwrapped with Value.
            var proposedIds = proposedEnvironmentIds.Select(x => x.Value).ToArray();
            var existingIds = loadTimeEnvironmentIds?.Select(x => x.Value).ToArray();

            var errors = new List<string?>
            {
                evaluator.GetErrorsWhenLackingAllForModification(proposedIds),
                evaluator.GetErrorsForProhibitedDecreaseInSurfaceArea(existingIds, proposedIds),
                evaluator.GetErrorsForProhibitedIncreaseInSurfaceArea(existingIds, proposedIds)
            };

            return errors.Any(x => x != null) ? RestrictionResult.Veto(errors.ReadableJoin("and")) : RestrictionResult.Allow();
        }

        bool CheckPermissionsOnDeployLatestRelease(ISpacePartitionPrincipal principal, ModelLoadTimeIds? asTheyWere, ProjectTrigger currentModel)
        {
            var actionAsItWillBe = (DeployLatestReleaseAction)currentModel.Action;
            // Every tenant the trigger had is kept for the old-state check. For example, with old
            // tenants {A, B} and new tenants {B, C}, the old check covers {A, B} and the new check
            // covers {B, C}.
            var tenantsAsTheyWere = asTheyWere?.TenantIds.ToList();
            var tenantsAsTheyWillBe = actionAsItWillBe.TenantIds.ToList();

            // AsItWasCheck dereferences asTheyWere with the null-forgiving operator, so it is only
            // called inside the null check below.
            bool AsItWasCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(principal, currentModel.ProjectId, asTheyWere!.EnvironmentIds, tenantsAsTheyWere);

            // The new-state environments are the sources plus the destination. For example,
            // sources {E1, E2} and destination E3 give {E1, E2, E3}.
            bool AsItWillBeCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(principal, currentModel.ProjectId, actionAsItWillBe.SourceEnvironmentIds.Concat(new[] { actionAsItWillBe.DestinationEnvironmentId }), tenantsAsTheyWillBe);

            // On update or delete, both states must pass, and && skips the new-state check when
            // the old one fails. On create, only the new state exists.
            if (asTheyWere != null)
            {
                return AsItWasCheck() && AsItWillBeCheck();
            }

            return AsItWillBeCheck();
        }
        bool CheckPermissionsOnDeployNewRelease(ISpacePartitionPrincipal principal, ModelLoadTimeIds? asTheyWere,  ProjectTrigger currentModel)
        {
            var typedResourceAction = (DeployNewReleaseAction)currentModel.Action;
            var tenantsAsTheyWere = asTheyWere?.TenantIds.ToList();
            var tenantsAsTheyWillBe = typedResourceAction.TenantIds.ToList();

            bool AsItWasCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(principal, currentModel.ProjectId, asTheyWere!.EnvironmentIds, tenantsAsTheyWere);

            // A new-release action has a single target, so its EnvironmentId is wrapped in a
            // one-element array.
            bool AsItWillBeCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(principal, currentModel.ProjectId, new []{typedResourceAction.EnvironmentId}, tenantsAsTheyWillBe);

            if (asTheyWere != null)
            {
               return AsItWasCheck() && AsItWillBeCheck();
            }

            return AsItWillBeCheck();
        }

        bool CheckPermissionsOnRunRunbook(ISpacePartitionPrincipal principal, ModelLoadTimeIds? asTheyWere,  ProjectTrigger currentModel)
        {
            var typedResourceAction = (RunRunbookAction)currentModel.Action;
            var tenantsAsTheyWere = asTheyWere?.TenantIds.ToList();
            var tenantsAsTheyWillBe = typedResourceAction.TenantIds.ToList();

            bool AsItWasCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(principal, currentModel.ProjectId, asTheyWere!.EnvironmentIds, tenantsAsTheyWere);

            // Every environment listed on the runbook action is checked, paired with the action's
            // tenants.
            bool AsItWillBeCheck() =>
                CheckIfAuthorizedForCommonExecutionPermissions(principal, currentModel.ProjectId, typedResourceAction.EnvironmentIds.ToList(), tenantsAsTheyWillBe);

            if (asTheyWere != null)
            {
                return AsItWasCheck() && AsItWillBeCheck();
            }

            return AsItWillBeCheck();
        }
        bool CheckPermissionsOnCreateRelease(ISpacePartitionPrincipal principal, ModelLoadTimeIds? asTheyWere,  ProjectTrigger currentModel)
        {
            // Release creation is checked against ReleaseCreate alone. There is no project,
            // environment or tenant scope, and the stored trigger is ignored.
            return principal.HasPermission(Permission.ReleaseCreate).IsAllowed;
        }

        /// <summary>
        /// With no tenants, each environment must be authorized for any tenant. With tenants, every
        /// environment and tenant pair must pass. For example, environments {E1, E2} and tenants
        /// {T1, T2} need four checks, and one failing pair makes the result false.
        /// </summary>
        bool CheckIfAuthorizedForDeploymentCreate(ISpacePartitionPrincipal principal, ProjectId projectId, IEnumerable<DeploymentEnvironmentId> environmentIds, IEnumerable<TenantId>? tenantIds = null)
        {
            if (tenantIds == null || !tenantIds.Any())
            {
                return environmentIds.All(envId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.DeploymentCreate), envId)
                        .ForProject(projectId)
                        .ForAnyTenant()
                        .CheckIfIsAuthorized());
            }

            var allEnvSelectedAuthorized = true;

            // The &= keeps looping through the remaining environments after a failure, but once
            // the result is false it stays false.
            foreach (var envId in environmentIds)
            {
                allEnvSelectedAuthorized &= tenantIds.All(tenantId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.DeploymentCreate), envId)
                        .ForProject(projectId)
                        .ForTenant(tenantId)
                        .CheckIfIsAuthorized());
            }

            return allEnvSelectedAuthorized;
        }

        /// <summary>
        /// Mirrors the deployment check pair by pair, but asks for RunbookRunCreate instead of
        /// DeploymentCreate.
        /// </summary>
        bool CheckIfAuthorizedForRunbookExecute(ISpacePartitionPrincipal principal, ProjectId projectId, IEnumerable<DeploymentEnvironmentId> environmentIds, IEnumerable<TenantId>? tenantIds = null)
        {
            if (tenantIds == null || !tenantIds.Any())
            {
                return environmentIds.All(envId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.RunbookRunCreate), envId)
                        .ForProject(projectId)
                        .ForAnyTenant()
                        .CheckIfIsAuthorized());
            }

            var allEnvSelectedAuthorized = true;

            foreach (var envId in environmentIds)
            {
                allEnvSelectedAuthorized &= tenantIds.All(tenantId =>
                    ApplyEnvironmentScope(principal.When.Using(Permission.RunbookRunCreate), envId)
                        .ForProject(projectId)
                        .ForTenant(tenantId)
                        .CheckIfIsAuthorized());
            }

            return allEnvSelectedAuthorized;
        }

        /// <summary>
        /// The lists are materialized once so both checks enumerate the same ids. The caller passes
        /// only if one permission alone covers every pair. A mix, such as the deployment permission
        /// for some pairs and the runbook permission for the rest, fails.
        /// </summary>
        bool CheckIfAuthorizedForCommonExecutionPermissions(ISpacePartitionPrincipal principal, ProjectId projectId, IEnumerable<DeploymentEnvironmentId> environmentIds, IEnumerable<TenantId>? tenantIds = null)
        {
            var environments = environmentIds.ToList();
            var tenants = tenantIds?.ToList();

            return CheckIfAuthorizedForDeploymentCreate(principal, projectId, environments, tenants)
                   || CheckIfAuthorizedForRunbookExecute(principal, projectId, environments, tenants);
        }

        /// <summary>
        /// A null environment id is checked against all environments rather than a single one.
        /// </summary>
        PermissionsQueryBuilderWithScope ApplyEnvironmentScope(PermissionsScopeQueryBuilder builder,
            DeploymentEnvironmentId environmentId) => environmentId == null
            ? builder.ForAllEnvironments()
            : builder.ForEnvironment(environmentId);
    }

    /// <summary>
    /// Snapshot of a stored trigger's ids for the old-state checks. The constructor starts both
    /// lists empty, so they are not null unless a setter assigns null. An empty TenantIds list
    /// sends the checks down the any-tenant path.
    /// </summary>
    public class ModelLoadTimeIds
    {
        public ModelLoadTimeIds()
        {
            EnvironmentIds = new List<DeploymentEnvironmentId>();
            TenantIds = new List<TenantId>();
        }

        public string? ModelId { get; set; }
        public List<DeploymentEnvironmentId> EnvironmentIds { get; set; }
        public List<TenantId> TenantIds { get; set; }
    }
}
