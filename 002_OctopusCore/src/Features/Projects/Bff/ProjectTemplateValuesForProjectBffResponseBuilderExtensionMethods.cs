/*
 * Filtering steps used by ProjectTemplateValuesBuilder. Tenants are first narrowed to the project
 * environments that are allowed. Templates are then filtered by id, name and status, and tenants
 * by id and tags, with their environments filtered by id. Each filter applies only when its
 * request field is set, and filters combine as AND. All of it is lazy LINQ that runs when the
 * builder calls ToArray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Projects.Bff;

internal static class ProjectTemplateValuesForProjectBffResponseBuilderExtensionMethods
{
    public static IEnumerable<TenantWithAllowedEnvironments> SelectTenantWithAllowedEnvironments(
        this IEnumerable<Tenant> tenants,
        ProjectId projectId,
        IReadOnlyDictionary<DeploymentEnvironmentId, EnvironmentName> allowedEnvironments)
    {
        foreach (var tenant in tenants)
        {
            // Connected ids absent from the allowed map are dropped; a tenant left with none is
            // still yielded with an empty array.
            var environments = tenant.GetConnectedEnvironmentIds(projectId)
                .Where(allowedEnvironments.ContainsKey)
                .Select(id => allowedEnvironments[id])
                .ToArray();

            yield return new TenantWithAllowedEnvironments(tenant, environments);
        }
    }

    public static IEnumerable<ActionTemplateParameter> FilterTemplates(
        this IEnumerable<ActionTemplateParameter> templates,
        GetProjectTemplateValuesForProjectBffRequest request)
    {
        // Each filter applies only when its request field is set, and the filters narrow the
        // result together.
        if (request.FilterByTemplateId is not null)
        {
            templates = templates.Where(t => t.Id == request.FilterByTemplateId.Value);
        }

        if (!string.IsNullOrWhiteSpace(request.FilterByName))
        {
            // This is a case-insensitive substring match, and a blank or whitespace-only name
            // applies no filter.
            templates = templates.Where(t => t.VariableName.Contains(request.FilterByName, StringComparison.OrdinalIgnoreCase));
        }

        // A template with a default can never be missing, so it is dropped before combinations are
        // built.
        if (request.FilterByValueStatus == "missing")
        {
            templates = templates.Where(t => !t.HasDefault);
        }

        return templates;
    }

    public static IEnumerable<FilteredTenant> SelectFilteredTenantsWithFilteredEnvironments(
        this IEnumerable<TenantWithAllowedEnvironments> tenants,
        GetProjectTemplateValuesForProjectBffRequest request,
        IReadOnlyDictionary<TenantId, string> tenantLogoLinks)
    {
        // An empty filter array means no tenant filter.
        if (request.FilterByTenants.Length > 0)
        {
            tenants = tenants.Where(t => request.FilterByTenants.Contains(t.Tenant.Id.ToTenantId()));
        }

        if (request.FilterByTags.Length > 0)
        {
            // we need to check that at least a single tenant tag of every tag set is present in the filtered tags
            var tagSets = request.FilterByTags
                .GroupBy(t => t.TagSetId)
                .Select(set => set.Select(t => t.Value).ToArray())
                .ToArray();

            tenants = tenants.Where(t =>
                    tagSets.All(set => set.Any(tag => t.Tenant.GetTenantTags().Contains(tag)))
            );
        }

        foreach (var tenant in tenants)
        {
            var environments = tenant.Environments.AsEnumerable();
            // A tenant whose environments are all filtered out is still yielded but contributes no
            // combinations.
            if (request.FilterByEnvironments.Length > 0)
            {
                environments = environments.Where(e => request.FilterByEnvironments.Contains(e.Id));
            }

            var tenantId = tenant.Tenant.Id.ToTenantId();

            yield return new FilteredTenant(
                tenantId,
                tenant.Tenant.Name,
                environments.ToArray(),
                tenantLogoLinks.GetValueOrDefault(tenantId, ""),
                tenant.Tenant.IsDisabled
                );
        }
    }

    public static IEnumerable<ProjectTemplateTenantValue> FilterByStatus(this IEnumerable<ProjectTemplateTenantValue> values, string status)
    {
        // An unrecognised status returns the values unchanged.
        return status switch
        {
            "overridden" => values.Where(v => v.ValueStatus == "overridden"),
            "missing" => values.Where(v => v.ValueStatus == "missing"),
            "default" => values.Where(v => v.ValueStatus == "default"),
            _ => values
        };
    }
}
