#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

/// <summary>
/// System-scoped endpoint that creates a process template on the git ref in the route and answers
/// with a created result.
/// </summary>
public class CreateProcessTemplateController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public CreateProcessTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The gitRef route value binds into the command, so the template is created against that
    /// branch or reference.
    /// </summary>
    [HttpPost("platformhub/{gitRef}/processtemplates")]
    public async Task<CreatedResult<ProcessTemplateResource>> CreateProcessTemplate(CreateProcessTemplateCommand command, CancellationToken cancellationToken)
    {
        // Any failure from the handler propagates as an exception before a created result is
        // built.
        var processTemplate = await mediator.Do<CreateProcessTemplateCommand, ProcessTemplateResource>(command, cancellationToken);

        // Note: When running in unit tests out of controller context, calling
        // ControllerBase.Created will cause NRE so we explicitly pass a string here
        return new CreatedResult<ProcessTemplateResource>("", processTemplate);
    }
}
