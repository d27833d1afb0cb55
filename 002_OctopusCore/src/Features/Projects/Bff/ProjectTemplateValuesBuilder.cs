/*
 * Builds one page of template values for a project, one entry per template, tenant and environment
 * combination. Build turns allowed environments into EnvironmentName records and pairs each tenant
 * with the project environments it may use. It then computes totals from all project templates and
 * all such tenants, and only afterwards applies the request's template, tenant, tag and
 * environment filters. Combinations are generated lazily in template, tenant name and environment
 * sort order. Each is labelled overridden, default or missing, optionally filtered by that status,
 * and then paged with Skip and Take.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Projects.Bff;

public static class ProjectTemplateValuesBuilder
{
    public static MessageContracts.ProjectTemplateValues Build(
        GetProjectTemplateValuesForProjectBffRequest request,
        ProjectTemplateValuesForProjectBffResponseData data)
    {
        // Keys come from a dictionary, so ToDictionary meets no duplicate environment ids here.
        var allowedEnvironments = data.AllowedEnvironments
            .Select(e => new EnvironmentName(e.Key, e.Value.Name, e.Value.SortOrder))
            .ToDictionary(e => e.Id)
            .AsReadOnly();

        var tenants = data.Tenants.SelectTenantWithAllowedEnvironments(request.ProjectId, allowedEnvironments).ToArray();

        // Totals are taken before any request filter, so TotalValues and
        // TemplatesWithMissingValues describe the whole project whatever the caller filtered on.
        var totals = CollectTotalInformation(data.Project, tenants, data.TenantVariables);

        var templates = data.Project.Templates.FilterTemplates(request).ToArray();

        var filteredTenants = tenants.SelectFilteredTenantsWithFilteredEnvironments(request, data.TenantLogoLinks).ToArray();

        // Any status other than "missing", "overridden" or "default" falls through to the
        // unfiltered response.
        return request.FilterByValueStatus switch
        {
            "missing" => BuildResponseForMissingValues(templates, filteredTenants, data.TenantVariables, request.Skip, request.Take, totals),
            "overridden" or "default" => BuildResponseForValuesWithStatus(request.FilterByValueStatus, templates, filteredTenants, data.TenantVariables, request.Skip, request.Take, totals),
            _ => BuildResponse(templates, filteredTenants, data.TenantVariables, request.Skip, request.Take, totals)
        };
    }

    static ProjectTemplateValues BuildResponseForMissingValues(Core.Model.Projects.ActionTemplateParameter[] templates, FilteredTenant[] tenants, TenantVariablesLookup tenantVariables, int skip, int take, Totals totals)
    {
        // Materialised once so the same set gives both the page and the filtered count; with 25
        // missing values, skip 20 and take 10 yield 5 items and a count of 25.
        var missingValues = SelectCombinations(templates, tenants, tenantVariables).FilterByStatus("missing").ToArray();
        return new ProjectTemplateValues(
            missingValues.Skip(skip).Take(take).ToArray(),
            totals.TotalValues,
            missingValues.Length,
            totals.TemplatesWithMissingValues.Length > 0,
            totals.TemplatesWithMissingValues
        );
    }

    static ProjectTemplateValues BuildResponseForValuesWithStatus(string status, Core.Model.Projects.ActionTemplateParameter[] templates, FilteredTenant[] tenants, TenantVariablesLookup tenantVariables, int skip, int take, Totals totals)
    {
        var valuesWithStatus = SelectCombinations(templates, tenants, tenantVariables).FilterByStatus(status).ToArray();
        return new ProjectTemplateValues(
            valuesWithStatus.Skip(skip).Take(take).ToArray(),
            totals.TotalValues,
            valuesWithStatus.Length,
            totals.TemplatesWithMissingValues.Length > 0,
            totals.TemplatesWithMissingValues);
    }

    static ProjectTemplateValues BuildResponse(Core.Model.Projects.ActionTemplateParameter[] templates, FilteredTenant[] tenants, TenantVariablesLookup tenantVariables, int skip, int take, Totals totals)
    {
        // The count is computed arithmetically instead of enumerating every combination; three
        // templates and tenants with 2 and 1 filtered environments give 3 * 3 = 9.
        var countFilteredTenantsEnvironments = templates.Length * tenants.Sum(t => t.FilteredEnvironments.Length);
        // Enumeration is lazy, so only the first skip + take combinations are produced.
        return new ProjectTemplateValues(
            SelectCombinations(templates, tenants, tenantVariables).Skip(skip).Take(take).ToArray(),
            totals.TotalValues,
            countFilteredTenantsEnvironments,
            totals.TemplatesWithMissingValues.Length > 0,
            totals.TemplatesWithMissingValues);
    }

    /// <summary>
    /// Example: 4 templates and tenants with 2 and 3 allowed environments give 5 tenant-environment
    /// pairs and 20 total values.
    /// </summary>
    static Totals CollectTotalInformation(
        Core.Model.Projects.Project project,
        TenantWithAllowedEnvironments[] tenants,
        TenantVariablesLookup tenantVariables)
    {
        var totalTenantEnvironments = tenants.Sum(t => t.Environments.Length);
        var totalValues = project.Templates.Count * totalTenantEnvironments;

        var templatesWithMissingValues = FindTemplatesWithMissingValues(project, tenantVariables, totalTenantEnvironments);

        return new Totals(totalValues, templatesWithMissingValues);
    }
    
    /// <summary>
    /// Project-wide figures shared by every response variant.
    /// </summary>
    class Totals(
        int totalValues, 
        Core.Features.ActionTemplates.MessageContracts.ActionTemplateParameterId[] templatesWithMissingValues)
    {
        public int TotalValues { get; } = totalValues;
        public Core.Features.ActionTemplates.MessageContracts.ActionTemplateParameterId[] TemplatesWithMissingValues { get; } = templatesWithMissingValues;
    }

    /// <summary>
    /// A template without a default is listed when fewer variables are recorded for its id than
    /// there are tenant-environment pairs; with 5 pairs and 3 variables, 5 - 3 = 2 &gt; 0, so it is
    /// listed. Templates with a default are never listed. The HashSet keeps each id once.
    /// </summary>
    static Core.Features.ActionTemplates.MessageContracts.ActionTemplateParameterId[] FindTemplatesWithMissingValues(
        Core.Model.Projects.Project project,
        TenantVariablesLookup tenantVariables,
        int totalTenantEnvironments)
    {
        var templatesWithMissingValues = new HashSet<Core.Features.ActionTemplates.MessageContracts.ActionTemplateParameterId>();
        foreach (var template in project.Templates.Where(t => !t.HasDefault))
        {
            var tenantVariablesCount = tenantVariables.CountPerTemplate(template.Id);
            if (totalTenantEnvironments - tenantVariablesCount > 0)
            {
                templatesWithMissingValues.Add(template.Id.ToActionTemplateParameterId());
            }
        }

        return templatesWithMissingValues.ToArray();
    }
    
    /// <summary>
    /// Tenants are sorted by name and environments by SortOrder on every call, which gives pages a
    /// stable order across requests.
    /// </summary>
    static IEnumerable<ProjectTemplateTenantValue> SelectCombinations(
        Core.Model.Projects.ActionTemplateParameter[] templates,
        FilteredTenant[] tenants,
        TenantVariablesLookup tenantVariables)
    {
        foreach (var template in templates)
            foreach (var tenant in tenants.OrderBy(t => t.Name))
                foreach (var environment in tenant.FilteredEnvironments.OrderBy(e => e.SortOrder))
                {
                    /* the tenant variables do not provide the template name, only the template ID
                     so we need to use a Dictionary to make the lookup for each combination of:
                     - template (id)
                     - tenant (id)
                     - environment (id)
                     */
                    var key = new TenantVariableCombinationKey(template.Id, tenant.Id, environment.Id);

                    var (value, status) = DetermineVariableValue(tenantVariables, template, key);
                    yield return new ProjectTemplateTenantValue(
                        key.TemplateId,
                        tenant.Id,
                        tenant.Name,
                        tenant.LogoLink,
                        tenant.IsDisabled,
                        environment.Id,
                        environment.Name,
                        value,
                        status);
                }
    }

    /// <summary>
    /// Precedence is a tenant variable first, then the template default, then missing; only the
    /// overridden case returns a value, and the default case returns null rather than the default
    /// itself.
    /// </summary>
    static (PropertyValueResource?, string) DetermineVariableValue(TenantVariablesLookup tenantVariables, Core.Model.Projects.ActionTemplateParameter template, TenantVariableCombinationKey key)
    {
        if (tenantVariables.TryGetVariable(key, out var variable))
        {
            return (Core.Model.PropertyValueMapping.ToResource(variable!.Value), "overridden");
        }

        if (template.HasDefault)
        {
            return (null, "default");
        }

        return (null, "missing");
    }
}
