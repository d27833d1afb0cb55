/*
 * Returns one process template for a git ref and slug. The request goes through the mediator's
 * query path, and only the ProcessTemplate member of the response is sent back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplateByIdBffController : SystemScopedBffController
{
    readonly IMediator mediator;
    
    public GetProcessTemplateByIdBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unlike the create and publish routes, this one has no platformhub segment before the git
    /// ref.
    /// </summary>
    [HttpGet("{gitRef}/processtemplates/{slug}")]
    public async Task<ProcessTemplateResource> GetProcessTemplateByIdBff(GetProcessTemplateByIdBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        return response.ProcessTemplate;
    }
}
