/*
 * Builds the action template category list from the categories of every injected deployment action
 * definition, plus four fixed categories. Duplicates are removed, the Atlassian category is
 * dropped and the rest are sorted by display order. Each category is then projected to a resource
 * carrying its id, name and display order. No store is read, so the result depends only on the
 * injected definitions.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Orchestration;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Features.ActionTemplates;

public class GetActionTemplateCategoriesRequestHandler : IHandleRequest<GetActionTemplateCategoriesRequest, GetActionTemplateCategoriesResponse>
{
    readonly IDeploymentActionDefinition[] deploymentActionDefinitions;

    public GetActionTemplateCategoriesRequestHandler(IDeploymentActionDefinition[] deploymentActionDefinitions)
    {
        this.deploymentActionDefinitions = deploymentActionDefinitions;
    }

    public async Task<GetActionTemplateCategoriesResponse> Handle(GetActionTemplateCategoriesRequest request, CancellationToken cancellationToken)
    {
        // Awaiting an already completed task only satisfies the async signature; everything below
        // runs synchronously.
        await Task.CompletedTask;
        // Distinct runs after Concat, so a fixed category that a definition also declares appears
        // once; e.g. if two definitions both list Featured, the output still holds one Featured
        // entry. OrderBy is stable, so categories with equal DisplayOrder keep their first-seen
        // order.
        return new(deploymentActionDefinitions
                   .SelectMany(a => a.Categories)
                   .Concat([
                       ActionTemplateActionHandlerCategories.ProcessTemplateActionHandlerCategory,
                       ActionTemplateActionHandlerCategories.CommunityActionHandlerCategory,
                       ActionTemplateActionHandlerCategories.StepTemplateActionHandlerCategory,
                       ActionHandlerCategory.Featured
                   ])
                   .Distinct()
                   .Where(x => x != ActionHandlerCategory.Atlassian)
                   .OrderBy(x => x.DisplayOrder)
                   .Select(x => new ActionTemplateCategoryResource
                    {
                        Id = x.Id,
                        Name = x.Name,
                        DisplayOrder = x.DisplayOrder
                    })
                   .ToArray());
    }
}
