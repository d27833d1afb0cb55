/*
 * Publishes a project template at a git ref with a POST, running the bound command through the
 * mediator's Do.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class PublishProjectTemplateController : SystemScopedApiController
{
    readonly IMediator mediator;

    public PublishProjectTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/projecttemplates/{slug}/publish")]
    public async Task<CreatedResult<PublishProjectTemplateResponse>> PublishProjectTemplate(PublishProjectTemplateCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<PublishProjectTemplateCommand, PublishProjectTemplateResponse>(command, cancellationToken);
        // Wraps the whole response in a CreatedResult whose location argument is an empty string,
        // so the caller is given no URL for the published item.
        return new CreatedResult<PublishProjectTemplateResponse>("", response);
    }
}
