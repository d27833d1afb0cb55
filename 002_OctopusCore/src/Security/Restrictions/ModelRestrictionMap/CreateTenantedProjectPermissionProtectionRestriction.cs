/*
 * Vetoes creating a tenant when its project and environment links fail the evaluator's
 * surface-area checks, and otherwise defers to the base restriction. The constructor builds the
 * evaluator once from three document stores. CanCreate flattens the tenant's links into
 * environment and project id lists, binds the evaluator to the call's query executor, and collects
 * one error per check.
 */
using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [PermissionSurfaceAreaCheck]
    public class CreateTenantedProjectPermissionProtectionRestriction : SpaceDocumentRestriction<Tenant>
    {
        private readonly IIdAccessEvaluator idAccessEvaluator;

        public CreateTenantedProjectPermissionProtectionRestriction(IDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore)
        {
            // The evaluator is built once here and reused on every call, while WithEnvironments
            // and WithProjects bind the query executor for each call.
            idAccessEvaluator = IdAccessEvaluator<Model.Environments.StaticDeploymentEnvironment>.Create(deploymentEnvironmentDocumentStore, projectDocumentStore, tenantDocumentStore);
        } 

        public override RestrictionResult CanCreate(Tenant model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Nothing removes duplicates, so an environment linked to several projects appears
            // once per project.
            var environmentsToDecreaseSurfaceAreaOf = model.GetProjectEnvironments()
                .SelectMany(x => x.Value)
                .Select(x => x.Value)
                .ToList();

            var projectsToDecreaseSurfaceAreaOf = model.GetProjectEnvironments()
                .Select(x => x.Key)
                .Select(x => x.Value)
                .ToList();

            // A new tenant has no earlier links, so an empty array is the first argument and all
            // of its ids are the second. A null entry means that check passed.
            var errors = new[]
            {
                idAccessEvaluator.WithEnvironments(queryExecutor).GetErrorsForProhibitedIncreaseInSurfaceArea(new string[0], environmentsToDecreaseSurfaceAreaOf),
                idAccessEvaluator.WithProjects(queryExecutor).GetErrorsForProhibitedIncreaseInSurfaceArea(new string[0], projectsToDecreaseSurfaceAreaOf)
            };

            if (!errors.Any(x => x != null))
                return base.CanCreate(model, principal, queryExecutor);
            return RestrictionResult.Veto(errors.ReadableJoin());
        }
    }
}
