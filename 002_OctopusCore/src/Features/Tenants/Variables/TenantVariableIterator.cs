/*
 * Expands tenant variable templates into EvaluatedTenantVariable results by pairing each project
 * or library set template with the tenants connected to the owning project, then looking up the
 * values those tenants have stored. The constructor indexes the tenant records by project once,
 * and the library enumerators regroup that index by library variable set id. All public methods go
 * through Visit. Visit picks the older or newer pair of enumerators from the feature toggle and
 * yields project results before library results. Results are produced lazily, so each enumeration
 * re-walks the inputs.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Variables;

/// <summary>
/// Stores references to the given collections rather than copies and derives only the project index
/// eagerly. Every other lookup is recomputed when a result sequence is enumerated.
/// </summary>
public class TenantVariableIterator
{
    /// <summary>
    /// Passed down to every enumerator. Its only effect there is that Missing drops templates that
    /// have a default value before any tenant is examined, while Available keeps every template.
    /// </summary>
    public enum VisitorCriteria
    {
        Missing,
        Available
    }

    /// <summary>
    /// Projects whose own templates are walked. Their IncludedLibraryVariableSetIds decide which
    /// library sets, and which tenants of those sets, are evaluated.
    /// </summary>
    private readonly IReadOnlyList<Project> projects;
    /// <summary>
    /// Tenant records that give, per project, the environments the tenant is connected to. They are
    /// read only in the constructor to build tenantsByProject.
    /// </summary>
    private readonly List<AccessibleTenantProjectEnvironment> accessibleTenantProjectEnvironments;
    /// <summary>
    /// Library sets whose templates are evaluated. The older path iterates this sequence once per
    /// call, the newer path once per project.
    /// </summary>
    private readonly IEnumerable<LibraryVariableSet> libraryVariableSets;
    /// <summary>
    /// Stored values per tenant, matched to templates by VariableTemplateId and OwnerId. A tenant
    /// with no key here gets default results for every template instead of a lookup.
    /// </summary>
    private readonly Dictionary<TenantId, List<TenantVariable>> tenantVariablesByTenant;
    /// <summary>
    /// Read inside Visit, so the choice of enumerators follows the toggle's state when enumeration
    /// starts, not at construction.
    /// </summary>
    private readonly CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle;
    /// <summary>
    /// Maps each project id to every tenant record that has that project among its
    /// ProjectEnvironments keys.
    /// </summary>
    private readonly Dictionary<ProjectId, HashSet<AccessibleTenantProjectEnvironment>> tenantsByProject;

    public TenantVariableIterator(
        IReadOnlyList<Project> projects,
        List<AccessibleTenantProjectEnvironment> accessibleTenantProjectEnvironments,
        IEnumerable<LibraryVariableSet> libraryVariableSets,
        Dictionary<TenantId, List<TenantVariable>> tenantVariablesByTenant,
        CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle)
    {
        this.projects = projects;
        this.accessibleTenantProjectEnvironments = accessibleTenantProjectEnvironments;
        this.libraryVariableSets = libraryVariableSets;
        this.tenantVariablesByTenant = tenantVariablesByTenant;
        this.commonVariableScopedDeploymentsFeatureToggle = commonVariableScopedDeploymentsFeatureToggle;
        // Assigned after the other fields because GetTenantsByProject reads
        // accessibleTenantProjectEnvironments.
        tenantsByProject = GetTenantsByProject();
    }

    /// <summary>
    /// Runs the Missing pass, which already skips templates with defaults, and then keeps only
    /// results flagged IsMissing.
    /// </summary>
    public IEnumerable<EvaluatedTenantVariable> WhereMissing()
    {
        return Visit(VisitorCriteria.Missing).Where(a => a.IsMissing);
    }

    /// <summary>
    /// Returns every result of the Available pass, including defaulted and missing ones.
    /// </summary>
    public IEnumerable<EvaluatedTenantVariable> WhereAvailable()
    {
        return Visit(VisitorCriteria.Available);
    }

    /// <summary>
    /// Keeps only values a tenant actually stored, removing default and missing results. It uses
    /// the Available pass so that templates with defaults are still considered.
    /// </summary>
    public IEnumerable<EvaluatedTenantVariable> WhereExplicit()
    {
        return Visit(VisitorCriteria.Available).Where(a => !a.IsDefault && !a.IsMissing);
    }

    /// <summary>
    /// Because this is an iterator, the toggle is read and the enumerators run only when the caller
    /// starts enumerating. On both paths project results always come before library results.
    /// </summary>
    private IEnumerable<EvaluatedTenantVariable> Visit(VisitorCriteria criteria)
    {
        if (commonVariableScopedDeploymentsFeatureToggle.IsEnabled)
        {
            // Can't combine these because project vars don't need the library vars
            // But the library vars don't need the project vars so don't iterate them (causing duplicates)
            foreach (var result in EnumerateProjectVariables(criteria))
            {
                yield return result;
            }

            foreach (var result in EnumerateLibraryVariables(criteria))
            {
                yield return result;
            }
        }
        else
        {
            foreach (var result in EnumerateProjectVariablesV1(criteria))
            {
                yield return result;
            }

            foreach (var result in EnumerateLibraryVariablesV1(criteria))
            {
                yield return result;
            }
        }
    }

    /// <summary>
    /// Older library path: yields one result per library set, template and tenant of any project
    /// that includes the set, with no split by environment.
    /// </summary>
    private IEnumerable<EvaluatedTenantVariable> EnumerateLibraryVariablesV1(VisitorCriteria criteria)
    {
        // If no project includes any set, there are no tenants to pair with library templates, so
        // nothing is yielded.
        var projectsHaveNoLibraryVariables = !projects.Any(p => p.IncludedLibraryVariableSetIds.Any());

        if (projectsHaveNoLibraryVariables)
        {
            yield break;
        }

        // Builds the union of tenants over all projects that include each set. Because each value
        // is a HashSet, a tenant record shared by two such projects is visited once per template.
        var tenantsByLibraryVariableSet = GetTenantsByLibraryVariableSet(tenantsByProject)!;

        foreach (var libraryVariableSet in libraryVariableSets)
        {
            foreach (var template in libraryVariableSet.Templates)
            {
                if (template.HasDefault && criteria == VisitorCriteria.Missing)
                {
                    //we can't be missing something that has a default, so skip
                    continue;
                }

                // The lookup needs an entry for this set id, and an entry exists only when some
                // project in projects includes the set.
                foreach (var tenantProject in tenantsByLibraryVariableSet[libraryVariableSet.Id])
                {
                    var tenantId = tenantProject.Tenant.Id.ToTenantId();

                    // A tenant without any stored values gets a default result without looking for
                    // a match.
                    if (!tenantVariablesByTenant!.ContainsKey(tenantId))
                    {
                        yield return new EvaluatedTenantVariable(false)
                        {
                            TenantId = tenantId,
                            OwnerId = libraryVariableSet.Id,
                            MissingVariableTemplate = template,
                            Value = template.HasDefault ? template.DefaultValue : null,
                            IsDefault = true,
                            EnvironmentIds = []
                        };
                        continue;
                    }

                    // Only the first stored value with this template and owner is used, whatever
                    // its scopes. Those scopes are then reported in EnvironmentIds.
                    var libraryVariable = tenantVariablesByTenant[tenantId]!
                        .FirstOrDefault(x => x.VariableTemplateId == template.Id && x.OwnerId == libraryVariableSet.Id);

                    if (libraryVariable != null)
                    {
                        yield return new EvaluatedTenantVariable(false)
                        {
                            TenantId = tenantId,
                            OwnerId = libraryVariableSet.Id,
                            MissingVariableTemplate = template,
                            Value = libraryVariable.Value.HasValue ? libraryVariable.Value : null,
                            EnvironmentIds = libraryVariable.VariableScopes.Select(vs => vs.EnvironmentId).ToList()
                        };
                        continue;
                    }
                    
                    // The tenant has stored values but none for this template, so the template
                    // default, or null, is reported.
                    yield return new EvaluatedTenantVariable(false)
                    {
                        TenantId = tenantId,
                        OwnerId = libraryVariableSet.Id,
                        MissingVariableTemplate = template,
                        Value = template.HasDefault ? template.DefaultValue : null,
                        IsDefault = true,
                        EnvironmentIds = []
                    };
                }
            }
        }
    }

    /// <summary>
    /// Newer library path: evaluates templates per project that includes the set and per
    /// environment the tenant has in that project. A set included by two projects is therefore
    /// walked once for each of them.
    /// </summary>
    private IEnumerable<EvaluatedTenantVariable> EnumerateLibraryVariables(VisitorCriteria criteria)
    {
        var projectsHaveNoLibraryVariables = !projects.Any(p => p.IncludedLibraryVariableSetIds.Any());

        if (projectsHaveNoLibraryVariables)
        {
            yield break;
        }

        foreach (var project in projects)
        {
            // Maps each set id to the tenants of all projects that include it. The project check
            // further down narrows this to tenants of the current project.
            var tenantsByLibraryVariableSet = GetTenantsByLibraryVariableSet(tenantsByProject)!;

            foreach (var libraryVariableSet in libraryVariableSets)
            {
                // Sets this project does not include are skipped, and a null
                // IncludedLibraryVariableSetIds skips every set.
                if (project.IncludedLibraryVariableSetIds?.Contains(libraryVariableSet.Id) != true)
                {
                    continue;
                }

                foreach (var template in libraryVariableSet.Templates)
                {
                    if (template.HasDefault && criteria == VisitorCriteria.Missing)
                    {
                        //we can't be missing something that has a default, so skip
                        continue;
                    }

                    foreach (var tenantProject in tenantsByLibraryVariableSet[libraryVariableSet.Id])
                    {
                        var tenantId = tenantProject.Tenant.Id.ToTenantId();

                        // ProjectEnvironments is keyed by project id, so passing this check also
                        // guarantees the indexer below finds the key.
                        if (!tenantProject.ProjectEnvironments.ContainsKey(project.Id.ToProjectId()))
                        {
                            continue;
                        }

                        // Emitted once per tenant, project and template rather than once per
                        // environment, with an empty EnvironmentIds list.
                        if (!tenantVariablesByTenant!.ContainsKey(tenantId))
                        {
                            yield return new EvaluatedTenantVariable(false)
                            {
                                TenantId = tenantId,
                                OwnerId = libraryVariableSet.Id,
                                MissingVariableTemplate = template,
                                Value = template.HasDefault ? template.DefaultValue : null,
                                IsDefault = true,
                                EnvironmentIds = []
                            };
                            continue;
                        }

                        // Reads this project's environment list for the tenant; a tenant reached
                        // only through another project that includes the same set is skipped above.
                        foreach (var environmentId in tenantProject.ProjectEnvironments[project.Id.ToProjectId()])
                        {
                            // Collects all stored values of the tenant for this template and set,
                            // recomputed for each environment.
                            var librariesForTemplate = tenantVariablesByTenant[tenantId]!
                                .Where(x => x.VariableTemplateId == template.Id && x.OwnerId == libraryVariableSet.Id).ToList();

                            // Values whose scopes include the current environment.
                            var matchingLibraryVariables = librariesForTemplate.Where(v =>
                                v.VariableScopes.Any(vs => vs.EnvironmentId == environmentId)).ToList();

                            // Values with no environment scope at all; these satisfy the check
                            // below for every environment.
                            var unscopedLibraryVariables = librariesForTemplate.Where(v =>
                                v.VariableScopes.Select(vs => vs.EnvironmentId).None()).ToList();

                            // When either list has entries, every stored value for the template is
                            // yielded, including ones scoped only to other environments. Example:
                            // a tenant connected to E1 and E2 with one value scoped to E1. For E1
                            // the value is yielded with EnvironmentIds [E1]. For E2 nothing
                            // matches, so it falls through to the default result.
                            if (matchingLibraryVariables.Any() || unscopedLibraryVariables.Any())
                            {
                                foreach (var libraryVariable in librariesForTemplate)
                                {
                                    yield return new EvaluatedTenantVariable(false)
                                    {
                                        TenantId = tenantId,
                                        OwnerId = libraryVariableSet.Id,
                                        MissingVariableTemplate = template,
                                        EnvironmentIds = libraryVariable.VariableScopes.Select(s => s.EnvironmentId).ToList(),
                                        Value = libraryVariable.Value.HasValue ? libraryVariable.Value : null
                                    };
                                }
                                continue;
                            }

                            // No stored value applies to this environment, so a default result is
                            // emitted for it. With two such environments the same default appears
                            // twice.
                            yield return new EvaluatedTenantVariable(false)
                            {
                                TenantId = tenantId,
                                OwnerId = libraryVariableSet.Id,
                                MissingVariableTemplate = template,
                                Value = template.HasDefault ? template.DefaultValue : null,
                                IsDefault = true,
                                EnvironmentIds = []
                            };
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Older project path: yields one result per project template, tenant and environment, each
    /// carrying a single EnvironmentId.
    /// </summary>
    private IEnumerable<EvaluatedTenantVariable> EnumerateProjectVariablesV1(VisitorCriteria criteria)
    {
        foreach (var project in projects)
        {
            // Selects tenants connected to this project with at least one environment; a tenant
            // whose environment list for the project is empty yields nothing. The indexer finds
            // the key for every tenant here because tenantsByProject is built from
            // ProjectEnvironments keys.
            var tenantProjects = tenantsByProject.ContainsKey(project.Id.ToProjectId())
                ? tenantsByProject[project.Id.ToProjectId()].Where(tenant => tenant.ProjectEnvironments[project.Id.ToProjectId()].Any()).ToList()
                : [];
            foreach (var template in project.Templates)
            {
                if (template.HasDefault && criteria == VisitorCriteria.Missing)
                {
                    //we can't be missing something that has a default, so skip
                    continue;
                }

                foreach (var tenantProject in tenantProjects)
                {
                    var tenantId = tenantProject.Tenant.Id.ToTenantId();

                    // Without stored values, each of the tenant's environments for this project
                    // gets a default result.
                    if (!tenantVariablesByTenant!.ContainsKey(tenantId))
                    {
                        //the tenant has missing variables here
                        foreach (var tenantEnvironment in tenantProject.ProjectEnvironments[project.Id.ToProjectId()])
                        {
                            yield return new EvaluatedTenantVariable(true)
                            {
                                TenantId = tenantId,
                                OwnerId = project.Id,
                                MissingVariableTemplate = template,
                                EnvironmentId = tenantEnvironment,
                                Value = template.HasDefault ? template.DefaultValue : null,
                                IsDefault = true
                            };
                        }
                        continue;
                    }

                    // Filters the stored values for this project template once per tenant and
                    // reuses them across that tenant's environments.
                    var tenantVariablesByTemplate = tenantVariablesByTenant[tenantId]!
                        .Where(x => x.VariableTemplateId == template.Id && x.OwnerId == project.Id).ToList();

                    foreach (var tenantEnvironment in tenantProject.ProjectEnvironments[project.Id.ToProjectId()])
                    {
                        // Only the first scope of each value is compared. For example, a value
                        // scoped to [E2, E1] is found for E2 but not for E1, so E1 gets the
                        // default result.
                        var tenantVariableForEnvironment = tenantVariablesByTemplate.FirstOrDefault(tvt =>
                            tvt.VariableScopes.Select(vs => vs.EnvironmentId).FirstOrDefault() == tenantEnvironment);

                        if (tenantVariableForEnvironment != null)
                        {
                            yield return new EvaluatedTenantVariable(true)
                            {
                                TenantId = tenantId,
                                OwnerId = project.Id,
                                MissingVariableTemplate = template,
                                EnvironmentId = tenantEnvironment,
                                Value = tenantVariableForEnvironment.Value.HasValue ? tenantVariableForEnvironment.Value : null
                            };
                        }
                        else
                        {
                            yield return new EvaluatedTenantVariable(true)
                            {
                                TenantId = tenantId,
                                OwnerId = project.Id,
                                MissingVariableTemplate = template,
                                EnvironmentId = tenantEnvironment,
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
    /// Newer project path: for each tenant environment, yields every stored value scoped to that
    /// environment or unscoped, or one default result when there is none.
    /// </summary>
    private IEnumerable<EvaluatedTenantVariable> EnumerateProjectVariables(VisitorCriteria criteria)
    {
        foreach (var project in projects)
        {
            // Uses the same tenant selection as the older path: only tenants with at least one
            // environment for this project.
            var tenantProjects = tenantsByProject.ContainsKey(project.Id.ToProjectId())
                ? tenantsByProject[project.Id.ToProjectId()]
                    .Where(tenant => tenant.ProjectEnvironments[project.Id.ToProjectId()].Any()).ToList()
                : [];

            foreach (var template in project.Templates)
            {
                if (template.HasDefault && criteria == VisitorCriteria.Missing)
                {
                    //we can't be missing something that has a default, so skip
                    continue;
                }

                foreach (var tenantProject in tenantProjects)
                {
                    var tenantId = tenantProject.Tenant.Id.ToTenantId();

                    // Covers an edge case where the user has connected tenants with no tenant variables
                    if (!tenantVariablesByTenant!.ContainsKey(tenantId))
                    {
                        // Unlike the stored-value branches below, these results set both
                        // EnvironmentId and a one-element EnvironmentIds.
                        foreach (var environment in tenantProject.ProjectEnvironments[project.Id.ToProjectId()])
                        {
                            yield return new EvaluatedTenantVariable(true)
                            {
                                TenantId = tenantId,
                                OwnerId = project.Id,
                                MissingVariableTemplate = template,
                                EnvironmentId = environment,
                                EnvironmentIds = [environment],
                                Value = template.HasDefault ? template.DefaultValue : null,
                                IsDefault = true
                            };
                        }
                        continue;
                    }

                    // Takes the stored values for this template that are owned by this project.
                    // Library-owned values are left to the library pass.
                    var projectVariables = tenantVariablesByTenant[tenantId]!
                        .Where(x => x.VariableTemplateId == template.Id && x.OwnerId == project.Id).ToList();

                    foreach (var environmentId in tenantProject.ProjectEnvironments[project.Id.ToProjectId()])
                    {
                        // A match on any scope counts, so a value scoped to [E2, E1] applies to
                        // both environments.
                        var matchingProjectVariables = projectVariables.Where(v =>
                            v.VariableScopes.Any(vs => vs.EnvironmentId == environmentId)).ToList();

                        // Scope-free values; these are yielded again for every environment of the
                        // tenant.
                        var unscopedProjectVariables = projectVariables.Where(v =>
                            v.VariableScopes.Select(vs => vs.EnvironmentId).None()).ToList();

                        if (matchingProjectVariables.Any() || unscopedProjectVariables.Any())
                        {
                            // Scoped matches come first, then unscoped values. The two lists
                            // cannot share an entry, because one needs a scope and the other has
                            // none. Example: environments E1 and E2, one value scoped to E1 and
                            // one unscoped. E1 yields both values, and E2 yields only the unscoped
                            // one.
                            var availableProjectVariables =
                                matchingProjectVariables.Concat(unscopedProjectVariables).ToList();

                            foreach (var projectVariable in availableProjectVariables)
                            {
                                yield return new EvaluatedTenantVariable(false)
                                {
                                    TenantId = tenantId,
                                    OwnerId = project.Id,
                                    MissingVariableTemplate = template,
                                    EnvironmentIds = projectVariable.VariableScopes.Select(s => s.EnvironmentId).ToList(),
                                    Value = projectVariable.Value.HasValue ? projectVariable.Value : null
                                };
                            }

                            continue;
                        }

                        // No value applies to this environment, so one default result is yielded
                        // with an empty EnvironmentIds list. Which environment it stood for is not
                        // recorded.
                        yield return new EvaluatedTenantVariable(false)
                        {
                            TenantId = tenantId,
                            OwnerId = project.Id,
                            MissingVariableTemplate = template,
                            Value = template.HasDefault ? template.DefaultValue : null,
                            IsDefault = true,
                            EnvironmentIds = []
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns a dictionary of Projects to Tenants into a dictionary of LibraryVariableSet Ids to Tenants
    /// </summary>
    private Dictionary<string, HashSet<AccessibleTenantProjectEnvironment>> GetTenantsByLibraryVariableSet(
        Dictionary<ProjectId, HashSet<AccessibleTenantProjectEnvironment>> tenantsByProject)
    {
        // Folds over the projects so that a set included by several projects collects the tenants
        // of all of them.
        return projects.Aggregate(new Dictionary<string, HashSet<AccessibleTenantProjectEnvironment>>(),
            (dictionary, project) =>
            {
                // A project with null IncludedLibraryVariableSetIds contributes nothing.
                foreach (var includedVariableSetId in project.IncludedLibraryVariableSetIds ?? [])
                {
                    if (!dictionary.ContainsKey(includedVariableSetId))
                    {
                        // The entry is created even when the project has no tenants. So a set
                        // included by any project always has a key, possibly holding an empty set.
                        dictionary[includedVariableSetId] = [];
                    }

                    if (tenantsByProject.ContainsKey(project.Id.ToProjectId()))
                    {
                        // The target is a HashSet, so a tenant record reached through several
                        // projects is kept once.
                        dictionary[includedVariableSetId].AddRange(tenantsByProject[project.Id.ToProjectId()]);
                    }
                }

                return dictionary;
            });
    }

    /// <summary>
    /// Turns a dictionary of Accessible Tenant Project Environments into a dictionary of ProjectIds to Accessible Tenant Project Environments
    /// </summary>
    private Dictionary<ProjectId, HashSet<AccessibleTenantProjectEnvironment>> GetTenantsByProject()
    {
        // Inverts the tenant records: each record is listed under every project id in its
        // ProjectEnvironments. A tenant connected to P1 and P2 therefore appears in both sets.
        return accessibleTenantProjectEnvironments.Aggregate(
            new Dictionary<ProjectId, HashSet<AccessibleTenantProjectEnvironment>>(),
            (dictionary, atpe) =>
            {
                foreach (var key in atpe.ProjectEnvironments.Keys)
                {
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary[key] = [];
                    }

                    // Adding to a HashSet drops a record that is already listed for this project.
                    dictionary[key].Add(atpe);
                }

                return dictionary;
            });
    }
}
