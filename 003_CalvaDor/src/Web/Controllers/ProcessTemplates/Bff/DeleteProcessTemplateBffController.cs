/*
 * Deletes a process template by forwarding the bound command to the mediator; the endpoint returns
 * no body and the mediator's response is discarded.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class DeleteProcessTemplateBffController : SystemScopedBffController {
    readonly IMediator mediator;
    
    public DeleteProcessTemplateBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// The path has no id segment, so whatever identifies the template must arrive in the bound
    /// command.
    /// </summary>
    [HttpPost("processtemplates/delete-by-id")]
    public async Task DeleteProcessTemplateBff(DeleteProcessTemplateBffCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }
}
