/*
 * Returns the process templates at a git ref by passing the bound request to the mediator and
 * sending its whole response back unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplatesBffController: SystemScopedBffController
{
    readonly IMediator mediator;
    
    public GetProcessTemplatesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// The gitRef segment is the only parameter in this route.
    /// </summary>
    [HttpGet("{gitRef}/processtemplates")]
    public async Task<GetProcessTemplatesBffResponse> GetProcessTemplatesBff(GetProcessTemplatesBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
