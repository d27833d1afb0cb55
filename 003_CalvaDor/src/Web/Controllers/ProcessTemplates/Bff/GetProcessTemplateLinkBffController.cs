/*
 * Gets a link for one process template, chosen by git reference and slug, by passing the bound
 * request to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplateLinkBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetProcessTemplateLinkBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/processtemplates/{slug}/link")]
    public async Task<GetProcessTemplateLinkBffResponse> GetProcessTemplateLinkBff(
        GetProcessTemplateLinkBffRequest request, CancellationToken cancellationToken)
    {
        // Both the gitRef and slug route segments feed the request. The response is returned
        // unchanged.
        return await mediator.Request(request, cancellationToken);
    }
}
