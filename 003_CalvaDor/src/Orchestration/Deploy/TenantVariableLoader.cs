/*
 * Loads tenants, projects, library variable sets and stored tenant variables for an optional
 * tenant, project and environment filter, and hands them to TenantVariableIterator to answer
 * missing-value and value queries. GetIterator fixes the load order: tenants first, then projects
 * derived from them, then library set ids from the projects, and last the stored rows and sets
 * those ids select. Null or empty arguments mean no filter. When an environment is given, the
 * tenants' project environments are narrowed in place before anything else uses them.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.Deploy
{
    public class TenantVariableLoader
    {
        readonly IRelationalTransaction transaction;

        public TenantVariableLoader(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        public bool IsMissing(string tenantId = null, string projectId = null, string environmentId = null)
        {
            // Any stops at the first missing result, so the remaining templates are not evaluated.
            return GetIterator(tenantId, projectId, environmentId).WhereMissing().Any(t => t.IsMissing);
        }

        public Dictionary<string, List<EvaluatedTenantVariable>> MisingByTenant(string tenantId = null, string projectId = null, string environmentId = null)
        {
            // Tenants with nothing missing get no key.
            return GetIterator(tenantId, projectId, environmentId).WhereMissing()
                .GroupBy(g => g.TenantId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public List<EvaluatedTenantVariable> Get(string tenantId = null, string projectId = null, string environmentId = null)
        {
            return GetIterator(tenantId, projectId, environmentId).WhereAvailable().ToList();
        }

        TenantVariableIterator GetIterator(string tenantId = null, string projectId = null, string environmentId = null)
        {
            var tenants = GetTenants(tenantId, projectId, environmentId);
            var projects = GetProjects(tenants, projectId, tenantId);
            // Distinct so a set shared by several projects is queried once.
            var librarySetIds = projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();
            var tenantVariables = GetTenantVariables(projects, librarySetIds, tenants, tenantId, projectId, environmentId);
            var libraryVariableSets = transaction.Query<LibraryVariableSet>().Where("[Id] IN @librarySetIds").Parameter("librarySetIds", librarySetIds).Stream();
            return new TenantVariableIterator(projects, tenants, libraryVariableSets, tenantVariables);
        }

        Dictionary<string, List<TenantVariable>> GetTenantVariables(List<Project> projects, IEnumerable<string> libraryVariableSets, List<Tenant> tenants, string tenantId, string projectId, string environmentId)
        {
            // With an environment given, project-owned rows must match it; without one, any
            // project row that has an environment qualifies.
            var envFilter = IsProvided(environmentId)
                ? " AND EnvironmentId = @environmentId"
                : " AND EnvironmentId IS NOT NULL";

            var tenantQuery = IsProvided(tenantId) || IsProvided(projectId) ? "TenantId IN @tenantId AND " : "";
            // Library-owned rows are selected only where EnvironmentId is null, and project-owned
            // rows only where it is set; the tenant restriction applies only when a tenant or
            // project filter narrowed the tenant list.
            var query = $"{tenantQuery} ((OwnerId IN @projectId {envFilter}) OR (OwnerId IN @librarySetIds AND EnvironmentId IS NULL))";

            var queryBuilder = transaction.Query<TenantVariable>()
                .Where(query)
                .Parameter("projectId", projects.Select(p => p.Id))
                .Parameter("librarySetIds", libraryVariableSets.Select(lvs => lvs));

            if (IsProvided(environmentId))
            {
                queryBuilder = queryBuilder.Parameter("environmentId", environmentId);
            }

            if (IsProvided(tenantId) || IsProvided(projectId))
            {
                queryBuilder = queryBuilder.Parameter("tenantId", tenants.Select(t => t.Id));
            }

            var tenantVariables = queryBuilder.ToList();

            // Tenants without any rows are absent from the result, which the iterator treats as
            // all defaults.
            return tenantVariables.GroupBy(g => g.TenantId).ToDictionary(g => g.Key, g => g.ToList());
        }

        static bool IsProvided(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        List<Project> GetProjects(List<Tenant> tenants, string projectId, string tenantId)
        {
            List<Project> projects;

            if (IsProvided(projectId))
            {
                // A project filter wins over a tenant filter when both are given.
                projects = new List<Project> { transaction.LoadRequired<Project>(projectId) };
            }
            else if (IsProvided(tenantId))
            {
                // In this branch GetTenants returned at most the one loaded tenant, so its
                // ProjectEnvironments keys are its projects; if the environment filter dropped it,
                // no projects are loaded.
                projects = tenants.Any()
                    ? transaction.Query<Project>().Where("[Id] IN @projectIds").Parameter("projectIds", tenants.First().ProjectEnvironments.Keys).ToList()
                    : new List<Project>();
            }
            else
            {
                projects = transaction.Query<Project>().ToList();
            }

            return projects;
        }

        List<Tenant> GetTenants(string tenantId, string projectId, string environmentId)
        {
            List<Tenant> tenants;

            if (IsProvided(tenantId))
            {
                tenants = new List<Tenant> { transaction.LoadRequired<Tenant>(tenantId) };
            }
            else if (IsProvided(projectId))
            {
                // Matches tenants whose piped ProjectIds column contains the project id.
                tenants = transaction.Query<Tenant>().Where("[ProjectIds] LIKE @projectId").LikePipedParameter("projectId", projectId).ToList();
            }
            else
            {
                tenants = transaction.Query<Tenant>().ToList();
            }

            if (IsProvided(environmentId))
            {
                tenants = tenants.Where(tenant =>
                {
                    // Mutates each loaded tenant: keeps only projects whose environments include
                    // environmentId and reduces each to that single environment. Example: A has
                    // {E1, E2} and B has {E2}; filtering on E1 leaves A with {E1} and drops B, and
                    // a tenant left with no projects is dropped.
                    tenant.ProjectEnvironments = tenant.ProjectEnvironments.
                        Where(p => p.Value.Contains(environmentId)).
                        ToDictionary(kvp => kvp.Key, kvp => new ReferenceCollection(environmentId));

                    return tenant.ProjectEnvironments.Any();
                }).ToList();
            }

            return tenants;
        }
    }
}
