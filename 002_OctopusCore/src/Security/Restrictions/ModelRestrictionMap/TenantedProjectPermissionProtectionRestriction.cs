/*
 * Vetoes an update to a tenant when the change to its project and environment links fails any of
 * four surface-area checks, and otherwise defers to the base restriction. CanUpdate reads the
 * stored version of the tenant through the unmodified-data provider and flattens both the stored
 * and the incoming links into before and after id lists. It then runs decrease and increase checks
 * for environments and for projects, using an evaluator built once in the constructor and bound to
 * the call's query executor.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [PermissionSurfaceAreaCheck]
    public class TenantedProjectPermissionProtectionRestriction : SpaceDocumentRestriction<Tenant>
    {
        private readonly UnmodifiedDataProvider<Tenant, string> unmodifiedDataProvider;
        private readonly IIdAccessEvaluator idAccessEvaluator;

        public TenantedProjectPermissionProtectionRestriction(UnmodifiedDataProvider<Tenant, string> unmodifiedDataProvider,
            IDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
            idAccessEvaluator = IdAccessEvaluator<StaticDeploymentEnvironment>.Create(deploymentEnvironmentDocumentStore, projectDocumentStore, tenantDocumentStore);
        }

        public override RestrictionResult CanUpdate(Tenant model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // This reads the tenant as currently stored, not the incoming model, so the before
            // lists hold the links as they stand before this update.
            var unmodifiedProjectEnvironments = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor).GetProjectEnvironments();

            // When neither version has any links there is nothing to compare, so the four checks
            // are skipped.
            if (model.ProjectEnvironments.None() && unmodifiedProjectEnvironments.None())
                return base.CanUpdate(model, principal, queryExecutor);

            // Example: stored links are P1 to E1 and E2, and incoming links are P1 to E2 and E3.
            // The environment lists become [E1, E2] before and [E2, E3] after, and the project
            // lists become [P1] and [P1].
            var environmentsToIncreaseSurfaceAreaOf = model.GetProjectEnvironments()
                .SelectMany(x => x.Value)
                .Select(x => x.Value)
                .ToList();
            var environmentsToDecreaseSurfaceAreaOf = unmodifiedProjectEnvironments
                .SelectMany(x => x.Value)
                .Select(x => x.Value)
                .ToList();

            var projectsToIncreaseSurfaceAreaOf = model.GetProjectEnvironments()
                .Select(x => x.Key)
                .Select(x => x.Value)
                .ToList();
            var projectsToDecreaseSurfaceAreaOf = unmodifiedProjectEnvironments
                .Select(x => x.Key)
                .Select(x => x.Value)
                .ToList();

            var evaluateEnvironments = idAccessEvaluator.WithEnvironments(queryExecutor);
            var evaluateProjects = idAccessEvaluator.WithProjects(queryExecutor);

            // Each check gets the before list first and the after list second. A null result means
            // that check passed, and any non-null results are joined into the veto message.
            var errors = new[]
            {
                evaluateEnvironments.GetErrorsForProhibitedDecreaseInSurfaceArea(environmentsToDecreaseSurfaceAreaOf, environmentsToIncreaseSurfaceAreaOf),
                evaluateEnvironments.GetErrorsForProhibitedIncreaseInSurfaceArea(environmentsToDecreaseSurfaceAreaOf, environmentsToIncreaseSurfaceAreaOf),
                evaluateProjects.GetErrorsForProhibitedDecreaseInSurfaceArea(projectsToDecreaseSurfaceAreaOf, projectsToIncreaseSurfaceAreaOf),
                evaluateProjects.GetErrorsForProhibitedIncreaseInSurfaceArea(projectsToDecreaseSurfaceAreaOf, projectsToIncreaseSurfaceAreaOf)
            };

            if (!errors.Any(x => x != null))
                return base.CanUpdate(model, principal, queryExecutor);
            return RestrictionResult.Veto(errors.ReadableJoin());
        }
    }
}
