/*
 * Uploads a new Insights report logo as a multipart form. The command is passed to the mediator,
 * and the client gets no response body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Insights;

public class ModifyInsightsReportLogoController : SpaceScopedApiController
{
    readonly IMediator mediator;
    
    public ModifyInsightsReportLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpPost("insights/reports/{reportId}/logo")]
    [Consumes("multipart/form-data")]
    public async Task ModifyInsightsReportLogo(ModifyInsightsReportLogoCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ModifyInsightsReportLogoCommand, ModifyInsightsReportLogoResponse>(command, cancellationToken);
}
