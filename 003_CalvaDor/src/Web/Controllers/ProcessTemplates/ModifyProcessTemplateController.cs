/*
 * Handles a PUT that updates a process template by slug at a git reference, sending the bound
 * command through the mediator and returning the updated resource.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class ModifyProcessTemplateController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public ModifyProcessTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("platformhub/{gitref}/processtemplates/{slug}")]
    public async Task<ProcessTemplateResource> ModifyProcessTemplate(ModifyProcessTemplateCommand command, CancellationToken cancellationToken)
    {
        // Unlike create, this returns the resource itself, so the response is a plain success
        // rather than a created result.
        return await mediator.Do<ModifyProcessTemplateCommand, ProcessTemplateResource>(command, cancellationToken);
    }
}
