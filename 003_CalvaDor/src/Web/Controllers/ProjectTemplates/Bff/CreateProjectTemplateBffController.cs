/*
 * Creates a project template on a given Git ref through the mediator. It returns the new resource
 * in a created result whose location is left empty. The controller is system-scoped rather than
 * space-scoped, so no space id appears in its route.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.ProjectTemplates.Bff;

public class CreateProjectTemplateBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public CreateProjectTemplateBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/projecttemplates")]
    public async Task<CreatedResult<ProjectTemplateResource>> CreateProjectTemplateBff(CreateProjectTemplateBffCommand command, CancellationToken cancellationToken)
    {
        // The handler's response wraps the resource, and only response.Resource is sent to the
        // client.
        var response = await mediator.Do<CreateProjectTemplateBffCommand, CreateProjectTemplateBffResponse>(command, cancellationToken);
        // The location is an empty string, so clients must read the created template from the
        // body.
        return new CreatedResult<ProjectTemplateResource>(string.Empty, response.Resource);
    }
}
