/*
 * Loads tenant variables under optional tenant, project and environment filters. It passes them,
 * together with the matching projects, tenants and library variable sets, to a
 * TenantVariableIterator that splits them into available and missing values. GetIterator runs in a
 * fixed order: tenants first, then projects, then the library set ids those projects include, then
 * the tenant variables, then the library sets themselves. IsMissing, MisingByTenant and Get each
 * build a fresh iterator, so every call queries the store again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class TenantVariableLoader
    {
        private readonly IQueryExecutor transaction;
        /// <summary>
        /// Caps how many ids go into one IN parameter. For example, 1,200 project ids are queried
        /// as batches of 500, 500 and 200.
        /// </summary>
        private readonly int BatchBlockSize = 500;
        public TenantVariableLoader(IQueryExecutor transaction)
        {
            this.transaction = transaction;
        }

        public bool IsMissing(string? tenantId = null, string? projectId = null, string? environmentId = null)
        {
            return GetIterator(tenantId, projectId, environmentId).WhereMissing().Any(t => t.IsMissing);
        }

        public Dictionary<string, List<EvaluatedTenantVariable>> MisingByTenant(string? tenantId = null, string? projectId = null, string? environmentId = null)
        {
            // Only tenants that have at least one missing variable get a key in the result.
            return GetIterator(tenantId, projectId, environmentId).WhereMissing().GroupBy(g => g.TenantId).ToDictionary(g => g.Key, g => g.ToList());
        }

        public List<EvaluatedTenantVariable> Get(string? tenantId = null, string? projectId = null, string? environmentId = null)
        {
            return GetIterator(tenantId, projectId, environmentId).WhereAvailable().ToList();
        }

        TenantVariableIterator GetIterator(string? tenantId = null, string? projectId = null, string? environmentId = null)
        {
            var tenants = this.GetTenants(tenantId, projectId, environmentId);
            var projects = this.GetProjects(tenants, projectId, tenantId);

            // Distinct means a library set shared by several projects is loaded and matched only
            // once.
            var librarySetIds = projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();

            var tenantVariables = GetTenantVariables(projects, librarySetIds, tenants, tenantId, projectId, environmentId);

            var librarySets = new List<LibraryVariableSet>();
            foreach (var batch in librarySetIds.BatchWithBlockSize(BatchBlockSize))
            {
                var lvsList = transaction.Query<LibraryVariableSet>().Where("[Id] IN @librarySetIds").Parameter("librarySetIds", batch).Stream();
                // AddRangeUnique keeps the list free of duplicates across batches.
                librarySets.AddRangeUnique(lvsList);
            }

            return new TenantVariableIterator(projects, tenants, librarySets, tenantVariables);
        }

        Dictionary<string, List<TenantVariable>> GetTenantVariables(IEnumerable<Project> projects, IEnumerable<string> libraryVariableSets, IEnumerable<Tenant> tenants, string? tenantId, string? projectId, string? environmentId)
        {
            // Every tenant variable in the store is loaded, and all filtering happens in memory.
            var tenantVariables = transaction.Query<TenantVariable>().ToList();

            // The tenant list is used as a filter only when a tenant or project id was given. With
            // only an environment id, variables are not limited to the tenants that survived the
            // environment filter.
            if (IsProvided(tenantId) || IsProvided(projectId))
            {
                var tenantIds = tenants.Select(t => t.Id);
                tenantVariables = tenantVariables.Where(x => tenantIds.Contains(x.TenantId)).ToList();
            }

            var projectIds = projects.Select(p => p.Id).ToList();
            var libraryVariableSetIds = libraryVariableSets.Select(lvs => lvs).ToList();

            // Keeps two kinds of variable. Project variables are kept if they match the given
            // environment, or if they have any environment when none was given. Library set
            // variables are kept if they have no environment, whatever filter is set. For example,
            // with an environment id given, a project variable for another environment is dropped,
            // while a library set variable is still kept.
            tenantVariables = tenantVariables.Where(x => (projectIds.Contains(x.OwnerId) && (IsProvided(environmentId) ? x.EnvironmentId == environmentId : x.EnvironmentId != null)) || (libraryVariableSetIds.Contains(x.OwnerId) && x.EnvironmentId == null)).ToList();

            return tenantVariables.GroupBy(g => g.TenantId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Null and empty are treated the same, so an empty string means no filter.
        /// </summary>
        static bool IsProvided(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        List<Project> GetProjects(IEnumerable<Tenant> tenants, string? projectId, string? tenantId)
        {
            List<Project> projects;

            if (IsProvided(projectId))
            {
                // A project id takes priority: only that project is loaded, even when a tenant id
                // is also given.
                projects = new List<Project>() { transaction.LoadRequired<Project>(projectId) };
            }
            else if (IsProvided(tenantId))
            {
                // A tenant filter makes GetTenants return exactly one tenant, so FirstOrDefault is that
                // tenant, or null if the environment filter removed it.
                var tenantProjectEnvironment = tenants.FirstOrDefault();
                projects = new List<Project>();
                if (tenantProjectEnvironment != null)
                {
                    // Only the projects this tenant is linked to are loaded. These are the keys of
                    // ProjectEnvironments, which may already be narrowed to one environment, and
                    // they are fetched in batches.
                    var batches = tenantProjectEnvironment.ProjectEnvironments.Keys.BatchWithBlockSize(BatchBlockSize);
                    foreach (var projectIds in batches)
                    {
                        var projectsResult = transaction.Query<Project>().Where("[Id] IN @projectIds").Parameter("projectIds", projectIds).ToList();
                        projects.AddRangeUnique(projectsResult);
                    }
                }
            }
            else
            {
                projects = transaction.Query<Project>().ToList();
            }

            return projects;
        }

        List<Tenant> GetTenants(string? tenantId, string? projectId, string? environmentId)
        {
            List<Tenant> tenants;

            if (IsProvided(tenantId))
            {
                // A tenant id takes priority over a project id when choosing tenants.
                tenants = new List<Tenant>() { transaction.LoadRequired<Tenant>(tenantId) };
            }
            else if (IsProvided(projectId))
            {
                // Selects tenants whose ProjectIds column matches the project id through a LIKE
                // query built by LikePipedParameter.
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
                    // This replaces ProjectEnvironments on each loaded tenant, keeping only
                    // projects linked to the environment, each mapped to a collection holding just
                    // that environment. Tenants left with no projects are dropped. Later steps
                    // such as GetProjects therefore see only the narrowed mapping.
                    tenant.ProjectEnvironments = tenant.ProjectEnvironments.Where(p => p.Value.Contains(environmentId!)).ToDictionary(kvp => kvp.Key, kvp => new ReferenceCollection(environmentId!));

                    return tenant.ProjectEnvironments.Any();
                }).ToList();
            }

            return tenants;
        }
    }
}
