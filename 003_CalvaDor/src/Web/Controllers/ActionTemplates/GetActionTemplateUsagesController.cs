/*
 * Returns where an action template is used. The mediator's response holds the usage resources,
 * which are copied into a list to match the declared read-only list return type.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplateUsagesController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetActionTemplateUsagesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// ToList materialises the sequence before it is serialised. When the handler yields no usages,
    /// the body is an empty list.
    /// </summary>
    [HttpGet("actiontemplates/{id}/usage")]
    public async Task<IReadOnlyList<ActionTemplateUsageResource>> GetActionTemplateUsages(GetActionTemplateUsagesRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetActionTemplateUsagesRequest, GetActionTemplateUsagesResponse>(request, cancellationToken)).ActionTemplateUsageResources.ToList();
}
