/*
 * Handles a DELETE of a process template by slug under a git reference, sending the bound command
 * through the mediator.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class DeleteProcessTemplateController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public DeleteProcessTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("platformhub/{gitref}/processtemplates/{slug}")]
    public async Task DeleteProcessTemplate(DeleteProcessTemplateCommand command, CancellationToken cancellationToken)
    {
        // The DeleteProcessTemplateResponse is discarded, so the body is empty; with a plain Task
        // return, ASP.NET Core sends an empty success result once the handler completes.
        await mediator.Do<DeleteProcessTemplateCommand, DeleteProcessTemplateResponse>(command, cancellationToken);
    }
}
