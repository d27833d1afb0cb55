/*
 * Lists the versions of a process template by slug through the mediator and returns only the
 * ProcessTemplateVersions array. Unlike the shared-versions controller, this route is
 * system-scoped and sits under platformhub.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplateVersionsBffController: SystemScopedBffController
{
    readonly IMediator mediator;
    
    public GetProcessTemplateVersionsBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("platformhub/processtemplates/{slug}/versions")]
    public async Task<ProcessTemplateVersionResource[]> GetProcessTemplateVersionsBff(GetProcessTemplateVersionsBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        // The array is returned as-is, so its order is whatever the handler produced.
        return response.ProcessTemplateVersions;
    }
}
