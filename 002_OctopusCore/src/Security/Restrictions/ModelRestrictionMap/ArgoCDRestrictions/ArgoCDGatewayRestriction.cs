/*
 * Controls who may view, create, update and delete ArgoCD gateways under the Machine permissions.
 * The definition hands the gateway type to the custom ArgoCDGatewayRestriction. For views, that
 * restriction defers to ArgoCDGatewayRestrictionFilter. For writes, it first builds a list of
 * environment and tenant errors from an IdAccessEvaluator, and only when none are found does it
 * fall through to the base checks. Updates compare the stored gateway, read through
 * UnmodifiedDataProvider, with the proposed one, while creates and deletes pass null for the
 * original scope lists.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccountRestrictions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions
{
    public class ArgoCDGatewayRestrictionDefinition : SpaceDocumentRestrictionDefinition<ArgoCDGateway, ArgoCDGatewayId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ArgoCDGateway, ArgoCDGatewayId> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ArgoCDGatewayRestriction>();
        }
    }

    /// <summary>
    /// Gateways are governed by the Machine permissions rather than having their own, and those
    /// permissions are scoped by both tenants and environments.
    /// </summary>
    [ApplicableSpacePermissions(Permission.MachineCreate, Permission.MachineDelete, Permission.MachineEdit, Permission.MachineView, PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class ArgoCDGatewayRestriction : SpaceDocumentRestriction<ArgoCDGateway>
    {
        private readonly UnmodifiedDataProvider<ArgoCDGateway, ArgoCDGatewayId> unmodifiedDataProvider;
        private readonly IIdAccessEvaluator idAccessEvaluator;

        public ArgoCDGatewayRestriction(
            UnmodifiedDataProvider<ArgoCDGateway, ArgoCDGatewayId> unmodifiedDataProvider,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;

            // The evaluator is built once per restriction from the three stores, and each call to
            // GetDisallowedChanges narrows it to environments or to tenants.
            idAccessEvaluator = IdAccessEvaluator<DeploymentEnvironmentBase>.Create(deploymentEnvironmentDocumentStore, projectDocumentStore, tenantDocumentStore);
        }

        /// <summary>
        /// A new filter is returned on each access. The filter keeps no per-call state, so CanView
        /// and list queries apply the same MachineView rules.
        /// </summary>
        public override IRestrictionFilter<ArgoCDGateway, ISpacePartitionPrincipal> CanViewFilters => new ArgoCDGatewayRestrictionFilter();

        public override RestrictionResult CanView(ArgoCDGateway model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CanViewFilters.ShouldInclude(model, principal, queryExecutor);
        }

        public override RestrictionResult CanCreate(ArgoCDGateway model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var disallowedChanges = GetDisallowedChanges(model.EnvironmentIds, null, model.TenantIds, null, queryExecutor);
            // A null entry means that check passed. If any entry is non-null, the whole list goes
            // to ReadableJoin and becomes a single veto message; otherwise the base create check
            // decides.
            var message = disallowedChanges.Any(x => x != null) ? disallowedChanges.ReadableJoin("and") : null;

            return message == null ? base.CanCreate(model, principal, queryExecutor) : RestrictionResult.Veto(message);
        }

        public override RestrictionResult CanUpdate(ArgoCDGateway model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The stored copy supplies the original scope lists, so the evaluator can judge which
            // environments and tenants the update adds or removes.
            var originalModel = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            var originalEnvironmentIds = originalModel.EnvironmentIds;
            var proposedEnvironmentIds = model.EnvironmentIds;
            var originalTenantIds = originalModel.TenantIds;
            var proposedTenantIds = model.TenantIds;
            var disallowedChanges = GetDisallowedChanges(proposedEnvironmentIds, originalEnvironmentIds, proposedTenantIds, originalTenantIds, queryExecutor);
            var message = disallowedChanges.Any(x => x != null) ? disallowedChanges.ReadableJoin("and") : null;

            return message == null ? base.CanUpdate(model, principal, queryExecutor) : RestrictionResult.Veto(message);
        }

        public override RestrictionResult CanDelete(ArgoCDGateway model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // A delete is judged against the gateway's current scope with no original lists, the
            // same way a create is.
            var disallowedChanges = GetDisallowedChanges(model.EnvironmentIds, null, model.TenantIds, null, queryExecutor);
            var message = disallowedChanges.Any(x => x != null) ? disallowedChanges.ReadableJoin("and") : null;

            return message == null ? base.CanDelete(model, principal, queryExecutor) : RestrictionResult.Veto(message);
        }

        /// <summary>
        /// Returns three entries for environments, plus three more when tenants are involved, each
        /// either null or an error message. Callers treat a list with no non-null entry as no
        /// objection.
        /// </summary>
        private List<string> GetDisallowedChanges(
            IReadOnlyCollection<DeploymentEnvironmentId> proposedEnvironmentIds, 
            IReadOnlyCollection<DeploymentEnvironmentId>? originalEnvironmentIds, 
            IReadOnlyCollection<TenantId> proposedTenantIds,
            IReadOnlyCollection<TenantId>? originalTenantIds,
            IOctopusQueryExecutor queryExecutor)
        {
            var evaluator = idAccessEvaluator.WithEnvironments(queryExecutor.ForAllSpacePartitions());

            var proposedEnvironments = proposedEnvironmentIds.Select(e => e.Value).ToArray();
            // Stays null for create and delete, and the surface-area checks receive it as is.
            var originalEnvironments = originalEnvironmentIds?.Select(e => e.Value).ToArray();

            var results = new List<string>();

            // The order of these three checks fixes the order of the parts of the joined veto
            // text: missing access first, then prohibited decrease, then prohibited increase.
            var environmentResults = new[]
            {
                evaluator.GetErrorsWhenLackingAllForModification(proposedEnvironments) // Ensure that they already have perms to the environments
                , evaluator.GetErrorsForProhibitedDecreaseInSurfaceArea(originalEnvironments, proposedEnvironments)
                , evaluator.GetErrorsForProhibitedIncreaseInSurfaceArea(originalEnvironments, proposedEnvironments)
            };
            
            results.AddRange(environmentResults);

            // Tenant checks are skipped only when both the proposed and original lists are empty, so
            // an update that clears every tenant is still checked for the tenants it removes.
            if (proposedTenantIds.Count > 0 || originalTenantIds?.Count > 0)
            {
                var tenantEvaluator = idAccessEvaluator.WithTenants(queryExecutor.ForAllSpacePartitions());

                var proposedTenants = proposedTenantIds.Select(t => t.Value).ToArray();
                // As with environments, this stays null when no original tenant list was given.
                var originalTenants = originalTenantIds?.Select(t => t.Value).ToArray();
                    
                var tenantResults = new[]
                {
                    tenantEvaluator.GetErrorsWhenLackingAllForModification(proposedTenants) // Ensure that they already have perms to the tenants
                    , tenantEvaluator.GetErrorsForProhibitedDecreaseInSurfaceArea(originalTenants, proposedTenants)
                    , tenantEvaluator.GetErrorsForProhibitedIncreaseInSurfaceArea(originalTenants, proposedTenants)
                };

                results.AddRange(tenantResults);
            }

            return results;
        }
    }
}
