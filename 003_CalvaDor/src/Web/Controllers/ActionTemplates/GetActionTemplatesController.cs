/*
 * Lists action templates. The model-bound request is sent through the mediator, and only the
 * template collection from its response is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplatesController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetActionTemplatesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The binder attribute on the parameter is applied to the request's Ids property, so that
    /// property is bound with the comma-delimited string support the attribute provides.
    /// </summary>
    [HttpGet("actiontemplates")]
    public async Task<ResourceCollection<ActionTemplateResource>> GetActionTemplates([StringDelimitedByCommaSupportEnabled(nameof(GetActionTemplatesRequest.Ids))] GetActionTemplatesRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetActionTemplatesRequest, GetActionTemplatesResponse>(request, cancellationToken)).ActionTemplates;
}
