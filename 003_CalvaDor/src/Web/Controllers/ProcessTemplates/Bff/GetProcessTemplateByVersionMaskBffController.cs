/*
 * Looks up a process template by slug within a space and returns the mediator's response object
 * unchanged rather than unwrapping one member.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

/// <summary>
/// Derives from SpaceScopedBffController, whereas the create, delete and modify controllers in this
/// folder are system-scoped.
/// </summary>
public class GetProcessTemplateByVersionMaskBffController: SpaceScopedBffController
{
    readonly IMediator mediator;
    
    public GetProcessTemplateByVersionMaskBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("processtemplates/{slug}")]
    public async Task<GetProcessTemplateByVersionMaskBffResponse> GetProcessTemplateByVersionMaskBff(GetProcessTemplateByVersionMaskBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
