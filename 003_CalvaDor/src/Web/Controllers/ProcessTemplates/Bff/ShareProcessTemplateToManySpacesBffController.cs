/*
 * Shares a process template at a git ref with many spaces in one POST; the command goes to the
 * mediator and its response is returned whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class ShareProcessTemplateToManySpacesBffController : SystemScopedBffController
{
    readonly IMediator mediator;
    
    public ShareProcessTemplateToManySpacesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpPost("platformhub/{gitRef}/processtemplates/{slug}/share")]
    public async Task<ShareProcessTemplateToManySpacesBffResponse> ShareProcessTemplateToManySpacesBff(ShareProcessTemplateToManySpacesBffCommand command, CancellationToken cancellationToken)
    {
        // No unwrapping is done, so the client sees every member of the mediator's response.
        return await mediator.Do(command, cancellationToken);
    }
}
