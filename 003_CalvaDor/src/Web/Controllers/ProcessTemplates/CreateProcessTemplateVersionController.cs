/*
 * Handles a POST that adds a version to a process template, chosen by slug under a git reference.
 * The bound command goes through the mediator, and the returned version resource is wrapped in a
 * created result.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class CreateProcessTemplateVersionController : SystemScopedApiController
{
    /// <summary>
    /// Injected mediator, the only dependency of the controller; the action delegates its whole
    /// work to it.
    /// </summary>
    private readonly IMediator mediator;

    public CreateProcessTemplateVersionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/processtemplates/{slug}/versions")]
    public async Task<CreatedResult<ProcessTemplateVersionResource>> CreateProcessTemplateVersion(CreateProcessTemplateVersionCommand command, CancellationToken cancellationToken)
    {
        // Awaiting here lets any handler exception escape before the created result is built.
        var processTemplateVersion = await mediator.Do<CreateProcessTemplateVersionCommand, ProcessTemplateVersionResource>(command, cancellationToken);

        // Note: When running in unit tests out of controller context, calling
        // ControllerBase.Created will cause NRE so we explicitly pass a string here
        return new CreatedResult<ProcessTemplateVersionResource>("", processTemplateVersion);
    }
}
