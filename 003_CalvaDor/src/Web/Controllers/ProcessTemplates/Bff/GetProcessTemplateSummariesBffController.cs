/*
 * Lists process template summaries for a space. The request goes to the mediator, and the
 * controller returns only the ProcessTemplateSummaries array from the response, so the response
 * body is that bare array.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetProcessTemplateSummariesBffController: SpaceScopedBffController {
    readonly IMediator mediator;
    
    public GetProcessTemplateSummariesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("processtemplates/summaries")]
    public async Task<ProcessTemplateListSummaryResource[]> GetProcessTemplateSummariesBff(GetProcessTemplateSummariesBffRequest request, CancellationToken cancellationToken)
    {
        // Any other members on the mediator's response are dropped before the result is
        // serialized.
        var response = await mediator.Request(request, cancellationToken);

        return response.ProcessTemplateSummaries;
    }
}
