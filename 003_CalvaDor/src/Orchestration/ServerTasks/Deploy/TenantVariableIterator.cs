/*
 * Walks every variable template of the given projects and the library variable sets, and yields
 * one evaluated entry for each tenant that uses it. The constructor inverts each tenant's project
 * list into a project-to-tenants map, which both walks share. Project templates yield one entry
 * per tenant environment of that project; library templates yield one entry per tenant with no
 * environment. A stored tenant variable supplies the value when it exists; otherwise the template
 * default or null is used and the entry is flagged as default. The public filters all run lazily,
 * so each enumeration repeats the walk.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class TenantVariableIterator
    {
        private readonly List<Project> projects;
        private readonly List<Tenant> tenants;
        private readonly IEnumerable<LibraryVariableSet> libraryVariableSets;
        /// <summary>
        /// Tenant id to that tenant's stored variables; a tenant with no key is treated as having
        /// none stored.
        /// </summary>
        private readonly Dictionary<string, List<TenantVariable>> tenantVariablesByTenant;

        /// <summary>
        /// Project id to the tenants linked to it, built once from the tenants list.
        /// </summary>
        private readonly Dictionary<string, HashSet<Tenant>> tenantsByProject;

        public TenantVariableIterator(List<Project> projects, List<Tenant> tenants, IEnumerable<LibraryVariableSet> libraryVariableSets, Dictionary<string, List<TenantVariable>> tenantVariablesByTenant)
        {
            this.projects = projects;
            this.tenants = tenants;
            this.libraryVariableSets = libraryVariableSets;
            this.tenantVariablesByTenant = tenantVariablesByTenant;
            // Must run after the tenants field is assigned, because GetTenantsByProject reads it.
            tenantsByProject = GetTenantsByProject();
        }

        /// <summary>
        /// Missing mode skips templates that declare a default, and this filter keeps entries with
        /// null or empty values. Example: tenant T on project P with environments E1 and E2, a
        /// template without default, and a stored value only for E1 yields the E2 entry (plus E1 if
        /// its stored text is empty).
        /// </summary>
        public IEnumerable<EvaluatedTenantVariable> WhereMissing()
        {
            return Visit(VisitorCriteria.Missing)
                .Where(a => a.IsMissing);
        }

        public IEnumerable<EvaluatedTenantVariable> WhereAvailable()
        {   
            return Visit(VisitorCriteria.Available);
        }

        /// <summary>
        /// Keeps only entries backed by a stored tenant variable whose text is non-empty.
        /// </summary>
        public IEnumerable<EvaluatedTenantVariable> WhereExplicit()
        {
            return Visit(VisitorCriteria.Available)
                .Where(a => !a.IsDefault && !a.IsMissing);
        }

        public enum VisitorCriteria
        {
            Missing,
            Available
        }

        /// <summary>
        /// Project entries are produced before library entries, and nothing is computed until the
        /// caller enumerates.
        /// </summary>
        private IEnumerable<EvaluatedTenantVariable> Visit(VisitorCriteria criteria)
        {
            foreach (var projectVariables in EnumerateProjectVariables(criteria))
                yield return projectVariables;
            
            foreach (var libraryVariables in EnumerateLibraryVariables(criteria))
                yield return libraryVariables;
        }

        IEnumerable<EvaluatedTenantVariable> EnumerateLibraryVariables(VisitorCriteria criteria)
        {
            // If no project includes any library variable set, no library entries are produced.
            if (!projects.Any(p => p.IncludedLibraryVariableSetIds.Any()))
                yield break;

            // Rebuilt on every enumeration from the shared project-to-tenants map.
            var tenantsByLibraryVariableSet = GetTenantsByLibraryVariableSet(tenantsByProject);
            foreach (var libraryVariableSet in libraryVariableSets)
            {
                foreach (var template in libraryVariableSet.Templates)
                {
                    // Templates that declare a default never reach WhereMissing.
                    if (template.HasDefault && criteria == VisitorCriteria.Missing)
                        continue;

                    var tenants = tenantsByLibraryVariableSet[libraryVariableSet.Id];
                    foreach (var tenant in tenants)
                    {
                        // A tenant with no stored variables falls back to the default for every
                        // template.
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

                        var tenantVariablesByTemplate = tenantVariablesByTenant[tenant.Id];
                        // Matched on template id and owner set id only; library values carry no
                        // environment, and the first match wins.
                        var value = tenantVariablesByTemplate.FirstOrDefault(x => x.VariableTemplateId == template.Id && x.OwnerId == libraryVariableSet.Id);
                        if (value != null)
                        {
                            // A stored variable whose HasValue is false becomes a null value, so
                            // it reads as missing.
                            yield return new EvaluatedTenantVariable(false)
                            {
                                TenantId = tenant.Id,
                                OwnerId = libraryVariableSet.Id,
                                MissingVariableTemplate = template,
                                Value = value.Value.HasValue ? value.Value : null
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
                // Tenants linked to the project but with no environments for it are dropped, so
                // they produce no entries.
                var tenantProjects = tenantsByProject.ContainsKey(project.Id) ? tenantsByProject[project.Id].Where(tenant => tenant.ProjectEnvironments[project.Id].Any()).ToList() : new List<Tenant>();
                foreach (var template in project.Templates)
                {
                    if (template.HasDefault && criteria == VisitorCriteria.Missing)
                        continue;

                    foreach (var tenant in tenantProjects)
                    {
                        if (!tenantVariablesByTenant.ContainsKey(tenant.Id))
                        {
                            // One default entry per environment the tenant has for this project.
                            foreach (var environmentId in tenant.ProjectEnvironments[project.Id])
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
                            continue;
                        }

                        // Narrows the tenant's variables to this template and project once, before
                        // the per-environment lookups.
                        var tenantVariablesByTemplate = tenantVariablesByTenant[tenant.Id].Where(x => x.VariableTemplateId == template.Id && x.OwnerId == project.Id).ToList();
                        foreach (var environmentId in tenant.ProjectEnvironments[project.Id])
                        {
                            // The first stored value for the same environment wins; an environment
                            // with no stored value falls back to the default.
                            var value = tenantVariablesByTemplate.FirstOrDefault(tvt => tvt.EnvironmentId == environmentId);
                            if (value != null)
                            {
                                yield return new EvaluatedTenantVariable(true)
                                {
                                    TenantId = tenant.Id,
                                    OwnerId = project.Id,
                                    MissingVariableTemplate = template,
                                    EnvironmentId = environmentId,
                                    Value = value.Value.HasValue ? value.Value : null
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
        /// Maps each library set id to the union of tenants of every project including it; a set
        /// included only by projects without tenants still gets an empty set. The HashSet keeps one
        /// copy of a tenant instance reached through several projects.
        /// </summary>
        Dictionary<string, HashSet<Tenant>> GetTenantsByLibraryVariableSet(Dictionary<string, HashSet<Tenant>> tenantsByProject)
        {
            return projects.Aggregate(new Dictionary<string, HashSet<Tenant>>(), (dictionary, project) =>
            {
                foreach (var variableSetId in project.IncludedLibraryVariableSetIds)
                {
                    if (!dictionary.ContainsKey(variableSetId))
                    {
                        dictionary[variableSetId] = new HashSet<Tenant>();
                    }

                    if (tenantsByProject.ContainsKey(project.Id))
                        dictionary[variableSetId].AddRange(tenantsByProject[project.Id]);
                }
                
                return dictionary;
            });
        }

        /// <summary>
        /// Inverts each tenant's ProjectIds into project id to tenants; projects that no tenant
        /// lists get no key, which is why lookups elsewhere check ContainsKey first.
        /// </summary>
        Dictionary<string, HashSet<Tenant>> GetTenantsByProject()
        {
            return tenants.Aggregate(new Dictionary<string, HashSet<Tenant>>(), (dictionary, tenant) =>
                {
                    // all tenants have their projects specified, even if only partial i.e. a single environment (not all of this project's environments)
                    foreach (var projectId in tenant.ProjectIds)
                    {
                        if (!dictionary.ContainsKey(projectId))
                        {
                            dictionary[projectId] = new HashSet<Tenant>();
                        }

                        dictionary[projectId].Add(tenant);
                    }

                    return dictionary;
                }
            );
        }
    }
}
