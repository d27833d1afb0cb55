/*
 * Vetoes creating, updating or deleting a deployment freeze when the principal cannot modify an
 * environment, project or tenant in its scope. Each Can method collects IDs from both the
 * project-to-environments map and the tenant-project-environment entries, then passes them to
 * GetDisallowedChanges, which asks the shared evaluator for one error per kind. If no error comes
 * back, the base restriction decides; otherwise the errors are joined into one veto message.
 * Updates also read the stored copy of the freeze, so scope entries being removed are checked as
 * well as entries being added.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [PermissionSurfaceAreaCheck]
    public class DeploymentFreezeTenantProjectEnvironmentScopeRestriction : SystemDocumentRestriction<DeploymentFreeze>
    {
        /// <summary>
        /// Supplies the stored version of the freeze, which CanUpdate needs to see entries the
        /// incoming model has dropped.
        /// </summary>
        readonly UnmodifiedDataProvider<DeploymentFreeze, DeploymentFreezeId> unmodifiedDataProvider;
        /// <summary>
        /// Built once in the constructor over the environment, project and tenant stores;
        /// GetDisallowedChanges creates per-call evaluators from it.
        /// </summary>
        readonly IIdAccessEvaluator idAccessEvaluator;

        public DeploymentFreezeTenantProjectEnvironmentScopeRestriction(UnmodifiedDataProvider<DeploymentFreeze, DeploymentFreezeId> unmodifiedDataProvider, IDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore, IDocumentStore<Project, string> projectDocumentStore, IDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
            idAccessEvaluator = IdAccessEvaluator<StaticDeploymentEnvironment>.Create(deploymentEnvironmentDocumentStore, projectDocumentStore, tenantDocumentStore);
        }

        public override RestrictionResult CanCreate(DeploymentFreeze model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Environments and projects named only in tenant scope entries join the lists here.
            var environmentIds = model.ProjectEnvironmentScope.Values.SelectMany(x => x).Concat(model.TenantProjectEnvironmentScope.Select(x => x.EnvironmentId)).Distinct().ToList();
            // For example, a map of {P1: [E1, E2]} plus a tenant entry (T1, P2, E1) gives projects
            // P1 and P2, environments E1 and E2, and tenants T1.
            var projectIds = model.ProjectEnvironmentScope.Keys.Concat(model.TenantProjectEnvironmentScope.Select(x => x.ProjectId)).Distinct().ToList();
            var tenantIds = model.TenantProjectEnvironmentScope.Select(x => x.TenantId).ToList();

            var disallowedChanges = GetDisallowedChanges(projectIds, environmentIds, tenantIds, principal, queryExecutor);

            // A slot is null when that kind raised no error, so only non-null entries count as
            // disallowed.
            if (!disallowedChanges.Any(x => x != null))
                return base.CanUpdate(model, principal, queryExecutor);

            // All non-null error messages go into one veto, so the caller sees every kind that
            // failed at once.
            return RestrictionResult.Veto(disallowedChanges.ReadableJoin("and"));
        }

        public override RestrictionResult CanUpdate(DeploymentFreeze model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            //We need to check the delete scenarios
            var unmodifiedData = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);

            // Environments from the stored freeze are included, so removing an environment the
            // principal cannot modify is vetoed just as adding one would be.
            var envFromUnmodifiedData = unmodifiedData.ProjectEnvironmentScope.Values.SelectMany(x => x);
            var envFromModified = model.ProjectEnvironmentScope.Values.SelectMany(x => x);
            var environmentIds = envFromUnmodifiedData.Concat(envFromModified).Distinct().ToList();

            // Projects from both versions are combined in the same way, so dropping a project key
            // also requires access to that project.
            var projectIds = unmodifiedData.ProjectEnvironmentScope.Keys.Concat(model.ProjectEnvironmentScope.Keys).Distinct().ToList();
            
            var test = unmodifiedData.TenantProjectEnvironmentScope.Select(x => x.TenantId);
            var test2 = model.TenantProjectEnvironmentScope.Select(x => x.TenantId);
            // These tenant IDs are deduplicated here; the other two lists get a second Distinct
            // after the tenant entries are appended below.
            var tenantIds = test.Concat(test2).Distinct().ToList();

            // Tenant entries from both versions are appended after the first Distinct, so the
            // lists can hold duplicates again until the Distinct calls in the next step.
            environmentIds.AddRange(unmodifiedData.TenantProjectEnvironmentScope.Select(x => x.EnvironmentId));
            environmentIds.AddRange(model.TenantProjectEnvironmentScope.Select(x => x.EnvironmentId));
            projectIds.AddRange(unmodifiedData.TenantProjectEnvironmentScope.Select(x => x.ProjectId));
            projectIds.AddRange(model.TenantProjectEnvironmentScope.Select(x => x.ProjectId));

            var disallowedChanges = GetDisallowedChanges(projectIds.Distinct().ToList(), environmentIds.Distinct().ToList(), tenantIds, principal, queryExecutor);

            if (!disallowedChanges.Any(x => x != null))
                return base.CanUpdate(model, principal, queryExecutor);

            return RestrictionResult.Veto(disallowedChanges.ReadableJoin("and"));
        }

        public override RestrictionResult CanDelete(DeploymentFreeze model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Deletion checks only the freeze being deleted; the map and the tenant entries are
            // merged the same way as in CanCreate.
            var environmentIds = model.ProjectEnvironmentScope.Values.SelectMany(x => x).Concat(model.TenantProjectEnvironmentScope.Select(x => x.EnvironmentId)).Distinct().ToList();
            var projectIds = model.ProjectEnvironmentScope.Keys.Concat(model.TenantProjectEnvironmentScope.Select(x => x.ProjectId)).Distinct().ToList();
            var tenantIds = model.TenantProjectEnvironmentScope.Select(x => x.TenantId).ToList();

            var disallowedChanges = GetDisallowedChanges(projectIds, environmentIds, tenantIds, principal, queryExecutor);

            if (!disallowedChanges.Any(x => x != null))
                return base.CanUpdate(model, principal, queryExecutor);

            return RestrictionResult.Veto(disallowedChanges.ReadableJoin("and"));
        }

        private List<string> GetDisallowedChanges(IReadOnlyCollection<ProjectId> projectIds, IReadOnlyCollection<DeploymentEnvironmentId> environmentIds, IReadOnlyCollection<TenantId> tenantIds,
            ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The freeze is a system-level document that can name environments and projects from
            // any space, so the lookups cover all space partitions.
            IEvaluateIdAccess idAccessEvaluatorEnvironmentsForAll = idAccessEvaluator.WithEnvironments(queryExecutor.ForAllSpacePartitions());
            IEvaluateIdAccess idAccessEvaluatorProjectsForAll = idAccessEvaluator.WithProjects(queryExecutor.ForAllSpacePartitions());

            var disallowedChanges = new List<string>
            {
                idAccessEvaluatorEnvironmentsForAll.GetErrorsWhenLackingAllForModification(environmentIds.Select(e=> e.Value)),
                idAccessEvaluatorProjectsForAll.GetErrorsWhenLackingAllForModification(projectIds.Select(p => p.Value)),
            };


            // The tenant check runs only when tenants are named, so a freeze scoped only to
            // projects and environments needs no tenant access.
            if (tenantIds.Any())
            {
                var idAccessEvaluatorTenantsForAll = idAccessEvaluator.WithTenants(queryExecutor.ForAllSpacePartitions());
                disallowedChanges.Add(idAccessEvaluatorTenantsForAll.GetErrorsWhenLackingAllForModification(tenantIds.Select(e => e.Value)));
            }
            return disallowedChanges;
        }
    }
}
