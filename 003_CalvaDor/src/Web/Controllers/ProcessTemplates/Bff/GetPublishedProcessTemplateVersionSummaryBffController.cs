/*
 * Gets the version summary of a process template, chosen by slug, through the system-scoped
 * platform hub route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetPublishedProcessTemplateVersionSummaryBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetPublishedProcessTemplateVersionSummaryBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/processtemplates/{slug}/versionsummary")]
    public async Task<ProcessTemplateVersionSummary> GetPublishedProcessTemplateVersionSummaryBff(
        GetPublishedProcessTemplateVersionSummaryBffRequest request, CancellationToken cancellationToken)
    {
        // Returns only the ProcessTemplateVersionSummary from the response. This matches the
        // space-scoped controller, which differs in its base class, route and request type.
        return (await mediator.Request(request, cancellationToken)).ProcessTemplateVersionSummary;
    }
}
