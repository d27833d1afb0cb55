/*
 * Answers a project-level request for template values across the project's tenants. It loads the
 * project, its tenants and their project-owned variables, then expands every template and tenant
 * pair into variable combinations, and filters and pages them. It then resolves a value for each
 * combination on the page, groups the values by template, and attaches the accounts, certificates
 * and worker pools they reference. Handle drives these steps in a fixed order, and each private
 * helper works only on what the previous step returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.ActionTemplates.MessageContracts;

namespace Octopus.Core.Features.Projects.Bff
{
    public class GetScopedProjectTemplateValuesForProjectBffRequestHandler : IHandleRequest<GetScopedProjectTemplateValuesForProjectBffRequest, GetScopedProjectTemplateValuesForProjectBffResponse>
    {
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly ScopedTemplateVariableService scopedTemplateVariableService;
        private readonly TemplateVariableResourceLoader templateVariableResourceLoader;

        public GetScopedProjectTemplateValuesForProjectBffRequestHandler(
            IReadOnlyDocumentStore<Tenant, string> tenantStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            ScopedTemplateVariableService scopedTemplateVariableService,
            TemplateVariableResourceLoader templateVariableResourceLoader)
        {
            this.tenantStore = tenantStore;
            this.projectDocumentStore = projectDocumentStore;
            this.scopedTemplateVariableService = scopedTemplateVariableService;
            this.templateVariableResourceLoader = templateVariableResourceLoader;
        }

        /// <summary>
        /// Paging happens inside BuildOrderedTenantVariableCombinations, so values are resolved,
        /// grouped and scanned for referenced resources only for the current page. The two counts
        /// in the response still describe the whole set.
        /// </summary>
        public async Task<GetScopedProjectTemplateValuesForProjectBffResponse> Handle(GetScopedProjectTemplateValuesForProjectBffRequest request, CancellationToken cancellationToken)
        {
            // Load the project, its tenants and their variables
            var (tenants, tenantVariables, project) = await LoadData(request.ProjectId, cancellationToken);

            // Process combinations using shared service
            var (orderedCombinations, missingTemplateIds, totalValuesCount, filteredValuesCount) = BuildOrderedTenantVariableCombinations(tenants, project, request, tenantVariables);

            // Create and group results
            var variables = CreateProjectTemplateVariables(orderedCombinations, tenantVariables, request.UseInlineEditing)
                .ToArray();

            // The value array is built eagerly above because it is read twice, here and again for
            // resource loading. Keeping the lazy iterator would call DetermineVariableValue and
            // GenerateLogoUrl a second time for every row.
            var groupedVariables = GroupVariablesByTemplate(variables, project.Templates);

            // Load referenced resources using TemplateVariableResourceLoader
            var (accountResources, certificateResources, workerPoolResources) = await templateVariableResourceLoader.GetReferencedResources(
                request.SpaceId,
                project.Templates.ToList(),
                variables.ToArray<IHaveTemplateValue>(),
                cancellationToken);

            // anyMissingValues is judged over all combinations before filtering and paging, so a
            // page can report missing values it does not itself contain.
            return new GetScopedProjectTemplateValuesForProjectBffResponse(
                groupedVariables,
                totalValuesCount,
                filteredValuesCount,
                anyMissingValues: missingTemplateIds.Count != 0,
                missingTemplateIds.ToArray(),
                accountResources,
                certificateResources,
                workerPoolResources);
        }

        /// <summary>
        /// The three loads are awaited one after another because the variable lookup needs the
        /// loaded tenants; it asks only for variables whose owner is this project.
        /// </summary>
        async Task<(IReadOnlyCollection<Tenant>, IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable>, Project)> LoadData(CalvaDor.MessageContracts.Features.Projects.ProjectId projectId, CancellationToken cancellationToken)
        {
            var tenants = await tenantStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            var tenantVariables = await scopedTemplateVariableService.GetTenantVariablesByOwner(tenants, TenantVariableSetOwnerType.Project, [projectId.Value], cancellationToken);
            return (tenants, tenantVariables, project);
        }

        /// <summary>
        /// Lazily turns each combination into one row: DetermineVariableValue supplies the value,
        /// its resource, the action id and the source scope, and the tenant's id, name, logo URL
        /// and disabled flag go alongside. The request's UseInlineEditing flag arrives here as
        /// ignoreDefaultValues.
        /// </summary>
        IEnumerable<ScopedProjectTemplateTenantValue> CreateProjectTemplateVariables(
            IEnumerable<ScopedProjectTemplateVariableCombination> combinations,
            IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
            bool ignoreDefaultValues)
        {
            foreach (var combination in combinations)
            {
                var (value, valueResource, actionId, sourceScope) = ScopedTemplateVariableService.DetermineVariableValue(
                    tenantVariables, combination.Template, combination.Key, ignoreDefaultValues);

                var logoUrl = combination.Tenant.GenerateLogoUrl();

                yield return ScopedProjectTemplateTenantValue.Create(
                    combination.Template.Id,
                    combination.Key.TenantId,
                    combination.Tenant.Name,
                    logoUrl,
                    combination.Tenant.IsDisabled,
                    valueResource,
                    actionId,
                    sourceScope,
                    value);
            }
        }

        /// <summary>
        /// Groups rows by template id and pairs each group with display details from the project's
        /// templates; building the template lookup throws if two templates share an id.
        /// </summary>
        Dictionary<string, ScopedProjectTemplateWithValues> GroupVariablesByTemplate(
            ScopedProjectTemplateTenantValue[] variables,
            IReadOnlyCollection<ActionTemplateParameter> templates)
        {
            // Create lookup for templates
            var templateLookup = templates.ToDictionary(t => t.Id, t => t);

            return variables
                .GroupBy(v => v.TemplateId)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        var templateId = group.Key;
                        // A row whose template id is not among the project's templates still gets
                        // a group, with the id used as both name and label, empty help text and no
                        // display settings.
                        var template = templateLookup.TryGetValue(templateId, out var t) ? t : null;

                        var templateInfo = template != null
                            ? new ScopedProjectTemplateInfo(
                                template.Id,
                                template.Name,
                                template.Label,
                                template.HelpText,
                                template.DisplaySettings)
                            : new ScopedProjectTemplateInfo(
                                templateId,
                                templateId, // Use ID as fallback name
                                templateId, // Use ID as fallback label
                                "",
                                new Dictionary<string, string>());

                        return new ScopedProjectTemplateWithValues(templateInfo, group.ToArray());
                    });
        }

        /// <summary>
        /// Expands templates and tenants into combinations before filtering and paging. Templates
        /// are taken in name order and tenants in name order inside each, so templates A, B with
        /// tenants X, Y give A-X, A-Y, B-X, B-Y. Each pair adds its existing keys first and then a
        /// default key if flagged. Returns the page, missing template ids, the unfiltered count and
        /// the filtered count.
        /// </summary>
        static (ScopedProjectTemplateVariableCombination[], HashSet<Core.Features.ActionTemplates.MessageContracts.ActionTemplateParameterId>, int, int) BuildOrderedTenantVariableCombinations(IReadOnlyCollection<Tenant> tenants,
            Project project,
            GetScopedProjectTemplateValuesForProjectBffRequest request,
            IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables)
        {
            // Build tenant → connected environments lookup
            var tenantToEnvironments = tenants.ToDictionary(
                tenant => tenant.Id.ToTenantId(),
                tenant => tenant.GetConnectedEnvironmentIds(project.Id.ToProjectId()).ToHashSet());

            // Build existing keys lookup using shared service
            var existingKeysLookup = ScopedTemplateVariableService.BuildExistingKeysLookup(tenantVariables);

            var combinations = new List<ScopedProjectTemplateVariableCombination>();
            var missingTemplateIds = new HashSet<Core.Features.ActionTemplates.MessageContracts.ActionTemplateParameterId>();

            // Process each template and tenant combination using shared service
            foreach (var template in project.Templates.OrderBy(t => t.Name))
            foreach (var tenant in tenants.OrderBy(t => t.Name))
            {
                var tenantId = tenant.Id.ToTenantId();
                // From the tenant's connected environments and the stored keys, the shared service
                // reports which existing keys apply, whether a default key is needed and whether
                // the pair counts as missing.
                var combinationInfo = ScopedTemplateVariableService.ProcessTenantTemplateCombination(
                    template,
                    tenantId,
                    tenantToEnvironments,
                    existingKeysLookup,
                    tenantVariables);

                // Add existing keys
                combinations.AddRange(combinationInfo.ExistingKeys.Select(k => new ScopedProjectTemplateVariableCombination(k, template, tenant)));

                // Add default key if needed
                if (combinationInfo.ShouldAddDefaultKey)
                {
                    combinations.Add(new ScopedProjectTemplateVariableCombination(combinationInfo.DefaultKey, template, tenant));
                }

                // Track missing templates
                if (combinationInfo.IsMissing)
                {
                    // The set keeps one entry per template even when several tenants lack a value
                    // for it.
                    missingTemplateIds.Add(template.Id.ToActionTemplateParameterId());
                }
            }

            // Apply filtering and pagination
            var orderedCombinations = ScopedTemplateValueFilters.FilterProjectTemplateValues(combinations, request, tenantVariables).ToArray();
            // Skip and Take apply to the filtered sequence. With 30 combinations, 23 passing the
            // filter, Skip 20 and Take 10, the page holds the last 3 and the counts returned are
            // 30 and 23.
            return (
                orderedCombinations.Skip(request.Skip).Take(request.Take).ToArray(),
                missingTemplateIds,
                combinations.Count,
                orderedCombinations.Length);
        }
    }
}
