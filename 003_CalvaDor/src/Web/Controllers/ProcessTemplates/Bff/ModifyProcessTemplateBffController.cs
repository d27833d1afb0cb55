/*
 * Applies a PUT to a process template through the mediator and returns the Resource member of its
 * response as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class ModifyProcessTemplateBffController : SystemScopedBffController {
    readonly IMediator mediator;
    
    public ModifyProcessTemplateBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unlike the platformhub routes, this path addresses the template by id with no git ref.
    /// </summary>
    [HttpPut("processtemplates/{id}")]
    public async Task<ProcessTemplateResource> ModifyProcessTemplateBff(ModifyProcessTemplateBffCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);

        return response.Resource;
    }
}
