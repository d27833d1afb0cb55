/*
 * Returns one project template, looked up by Git ref and slug, from a system-scoped BFF route. The
 * mediator's response is unwrapped so that only the template resource reaches the client.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.ProjectTemplates.Bff;

public class GetProjectTemplateByIdBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetProjectTemplateByIdBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("{gitRef}/projecttemplates/{slug}")]
    public async Task<ProjectTemplateResource> GetProjectTemplateByIdBff(GetProjectTemplateByIdBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateByIdBffRequest, GetProjectTemplateByIdBffResponse>(request, cancellationToken);
        // The caller gets the bare template rather than the response envelope. If the handler left
        // ProjectTemplate null, that null would be what gets returned.
        return response.ProjectTemplate;
    }
}
