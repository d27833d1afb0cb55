/*
 * Gets the version summary of a process template, chosen by slug, within a space rather than at
 * system scope.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplateVersionSummaryBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetProcessTemplateVersionSummaryBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("processtemplates/{slug}/versionsummary")]
    public async Task<ProcessTemplateVersionSummary> GetProcessTemplateVersionSummaryBff(
        GetProcessTemplateVersionSummaryBffRequest request, CancellationToken cancellationToken)
    {
        // Unwraps the response and returns only its ProcessTemplateVersionSummary, the same shape
        // the platform hub variant of this route returns.
        return (await mediator.Request(request, cancellationToken)).ProcessTemplateVersionSummary;
    }
}
