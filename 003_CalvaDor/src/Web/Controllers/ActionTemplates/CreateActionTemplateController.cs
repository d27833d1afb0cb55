/*
 * Creates an action template by sending the command through the mediator. It then answers with a
 * Created result whose location is the new resource's Self link.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class CreateActionTemplateController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public CreateActionTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("actiontemplates")]
    public async Task<CreatedResult<ActionTemplateResource>> CreateActionTemplate(CreateActionTemplateCommand command, CancellationToken cancellationToken)
    {
        var result = await mediator.Do(command, cancellationToken);
        // The lookup assumes the returned resource carries a Self link. Url.Content turns an
        // app-relative path, such as one starting with ~/, into a path under the app's base path.
        return Created(Url.Content(result.ActionTemplateResource.Links["Self"].ToString()), result.ActionTemplateResource);
    }
}
