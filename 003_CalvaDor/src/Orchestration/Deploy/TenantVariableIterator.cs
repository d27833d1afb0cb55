/*
 * Expands tenant variable templates into one evaluated result per tenant and owner, and per
 * environment for projects, taking a stored tenant value when one exists and the template default
 * otherwise. The constructor inverts the tenants' project ids into a project-to-tenants map once.
 * The library pass widens that map into a library-set-to-tenants map. Visit lazily chains project
 * results before library results. The three public filters differ only in which templates are
 * skipped and which flags they keep.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Shared.Util;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public class TenantVariableIterator
    {
        private readonly List<Project> projects;
        private readonly List<Tenant> tenants;
        private readonly IEnumerable<LibraryVariableSet> libraryVariableSets;
        /// <summary>
        /// Keyed by tenant id; a tenant absent from this map is treated as having no stored values,
        /// so every template falls back to its default for that tenant.
        /// </summary>
        private readonly Dictionary<string, List<TenantVariable>> tenantVariablesByTenant;
        /// <summary>
        /// Project id to the tenants whose ProjectIds list it; built once in the constructor and
        /// reused by both enumerations.
        /// </summary>
        private readonly Dictionary<string, HashSet<Tenant>> tenantsByProject;

        public TenantVariableIterator(List<Project> projects, List<Tenant> tenants, IEnumerable<LibraryVariableSet> libraryVariableSets, Dictionary<string, List<TenantVariable>> tenantVariablesByTenant)
        {
            this.projects = projects;
            this.tenants = tenants;
            this.libraryVariableSets = libraryVariableSets;
            this.tenantVariablesByTenant = tenantVariablesByTenant;
            tenantsByProject = GetTenantsByProject();
        }

        /// <summary>
        /// Missing skips templates that have a default before any tenant is checked; Available
        /// evaluates every template.
        /// </summary>
        public enum VisitorCriteria
        {
            Missing,
            Available
        }

        public IEnumerable<EvaluatedTenantVariable> WhereMissing()
        {
            // Only templates without a default are evaluated, then only results flagged IsMissing
            // are kept.
            return Visit(VisitorCriteria.Missing).Where(a => a.IsMissing);
        }

        public IEnumerable<EvaluatedTenantVariable> WhereAvailable()
        {
            return Visit(VisitorCriteria.Available);
        }

        public IEnumerable<EvaluatedTenantVariable> WhereExplicit()
        {
            // Keeps results taken from a stored tenant row: the fallback branches below set
            // IsDefault, and missing results are excluded as well.
            return Visit(VisitorCriteria.Available).Where(a => !a.IsDefault && !a.IsMissing);
        }

        /// <summary>
        /// Lazy: nothing is evaluated until enumerated, and each enumeration reruns both passes,
        /// project results first, then library results.
        /// </summary>
        IEnumerable<EvaluatedTenantVariable> Visit(VisitorCriteria criteria)
        {
            foreach (var projectVariables in EnumerateProjectVariables(criteria))
            {
                yield return projectVariables;
            }

            foreach (var libraryVariables in EnumerateLibraryVariables(criteria))
            {
                yield return libraryVariables;
            }
        }

        IEnumerable<EvaluatedTenantVariable> EnumerateLibraryVariables(VisitorCriteria criteria)
        {
            // When no project includes any library set, the tenant-by-set map is never built.
            if (!projects.Any(p => p.IncludedLibraryVariableSetIds.Any()))
            {
                yield break;
            }

            var tenantsByLibraryVariableSet = GetTenantsByLibraryVariableSet(tenantsByProject);

            foreach (var libraryVariableSet in libraryVariableSets)
            {
                foreach (var template in libraryVariableSet.Templates)
                {
                    if (template.HasDefault && criteria == VisitorCriteria.Missing)
                    {
                        continue;
                    }

                    // Library results carry no environment, so there is one result per tenant that
                    // includes this set through any of its projects.
                    foreach (var tenant in tenantsByLibraryVariableSet[libraryVariableSet.Id])
                    {
                        if (!tenantVariablesByTenant.ContainsKey(tenant.Id))
                        {
                            yield return new EvaluatedTenantVariable(false)
                            {
                                TenantId = tenant.Id,
                                OwnerId = libraryVariableSet.Id,
                                MissingVariableTemplate = template,
                                Value = template.HasDefault ? template.DefaultValue : null,
                                IsDefault = true
                            };
                            continue;
                        }

                        // Takes the first stored row for this template that this set owns; the
                        // list holds only this tenant's rows.
                        var tenantVariable = tenantVariablesByTenant[tenant.Id].FirstOrDefault(x => x.VariableTemplateId == template.Id && x.OwnerId == libraryVariableSet.Id);
                        if (tenantVariable != null)
                        {
                            // A stored row whose Value has no value yields a null Value rather
                            // than the template default.
                            yield return new EvaluatedTenantVariable(false)
                            {
                                TenantId = tenant.Id,
                                OwnerId = libraryVariableSet.Id,
                                MissingVariableTemplate = template,
                                Value = tenantVariable.Value.HasValue ? tenantVariable.Value : null
                            };
                        }
                        else
                        {
                            yield return new EvaluatedTenantVariable(false)
                            {
                                TenantId = tenant.Id,
                                OwnerId = libraryVariableSet.Id,
                                MissingVariableTemplate = template,
                                Value = template.HasDefault ? template.DefaultValue : null,
                                IsDefault = true
                            };
                        }
                    }
                }
            }
        }

        IEnumerable<EvaluatedTenantVariable> EnumerateProjectVariables(VisitorCriteria criteria)
        {
            foreach (var project in projects)
            {
                // Only tenants with at least one environment for this project are kept, so a
                // tenant linked to the project with an empty environment list yields nothing for
                // it; a project with no tenants yields an empty list.
                var tenantProjects = tenantsByProject.ContainsKey(project.Id)
                    ? tenantsByProject[project.Id].Where(tenant => tenant.ProjectEnvironments[project.Id].Any()).ToList()
                    : new List<Tenant>();

                foreach (var template in project.Templates)
                {
                    if (template.HasDefault && criteria == VisitorCriteria.Missing)
                    {
                        continue;
                    }

                    // Example: two templates and a tenant with three environments for this
                    // project, under Available, give six results for that tenant.
                    foreach (var tenant in tenantProjects)
                    {
                        if (!tenantVariablesByTenant.ContainsKey(tenant.Id))
                        {
                            // use default value for all environments
                            foreach (var environmentId in tenant.ProjectEnvironments[project.Id])
                            {
                                {
                                    yield return new EvaluatedTenantVariable(true)
                                    {
                                        TenantId = tenant.Id,
                                        OwnerId = project.Id,
                                        MissingVariableTemplate = template,
                                        EnvironmentId = environmentId,
                                        Value = template.HasDefault ? template.DefaultValue : null,
                                        IsDefault = true
                                    };
                                }
                            }
                            continue;
                        }

                        // Rows for this template and project are narrowed once per tenant, then
                        // matched per environment below; an environment without a row falls back
                        // to the default.
                        var tenantVariablesByTemplate = tenantVariablesByTenant[tenant.Id].Where(x => x.VariableTemplateId == template.Id && x.OwnerId == project.Id).ToList();

                        foreach (var environmentId in tenant.ProjectEnvironments[project.Id])
                        {
                            var tenantVariable = tenantVariablesByTemplate.FirstOrDefault(tvt => tvt.EnvironmentId == environmentId);

                            if (tenantVariable != null)
                            {
                                yield return new EvaluatedTenantVariable(true)
                                {
                                    TenantId = tenant.Id,
                                    OwnerId = project.Id,
                                    MissingVariableTemplate = template,
                                    EnvironmentId = environmentId,
                                    Value = tenantVariable.Value.HasValue ? tenantVariable.Value : null
                                };
                            }
                            else
                            {
                                yield return new EvaluatedTenantVariable(true)
                                {
                                    TenantId = tenant.Id,
                                    OwnerId = project.Id,
                                    MissingVariableTemplate = template,
                                    EnvironmentId = environmentId,
                                    Value = template.HasDefault ? template.DefaultValue : null,
                                    IsDefault = true
                                };
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unions the tenants of every project that includes a set, so a set shared by two projects
        /// maps to both projects' tenants; a set included only by projects with no tenants maps to
        /// an empty set.
        /// </summary>
        Dictionary<string, HashSet<Tenant>> GetTenantsByLibraryVariableSet(Dictionary<string, HashSet<Tenant>> tenantsByProject)
        {
            return projects.Aggregate(new Dictionary<string, HashSet<Tenant>>(), (dictionary, project) =>
            {
                foreach (var id in project.IncludedLibraryVariableSetIds)
                {
                    if (!dictionary.ContainsKey(id))
                    {
                        dictionary[id] = new HashSet<Tenant>();
                    }

                    if (tenantsByProject.ContainsKey(project.Id))
                    {
                        dictionary[id].AddRange(tenantsByProject[project.Id]);
                    }
                }

                return dictionary;
            });
        }

        /// <summary>
        /// Inverts tenant.ProjectIds; using a set per project keeps a tenant once even if it lists
        /// the same project twice.
        /// </summary>
        Dictionary<string, HashSet<Tenant>> GetTenantsByProject()
        {
            return tenants.Aggregate(new Dictionary<string, HashSet<Tenant>>(), (dictionary, tenant) =>
            {
                foreach (var id in tenant.ProjectIds)
                {
                    if (!dictionary.ContainsKey(id))
                    {
                        dictionary[id] = new HashSet<Tenant>();
                    }
                    dictionary[id].Add(tenant);
                }
                return dictionary;
            });
        }
    }
}
