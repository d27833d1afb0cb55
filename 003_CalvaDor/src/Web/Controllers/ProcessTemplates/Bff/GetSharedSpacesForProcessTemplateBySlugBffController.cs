/*
 * Reports the spaces that a process template, given by slug, is shared with; this system-scoped
 * endpoint returns the mediator's response whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetSharedSpacesForProcessTemplateBySlugBffController : SystemScopedBffController
{
    readonly IMediator mediator;
    
    public GetSharedSpacesForProcessTemplateBySlugBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// Ends in share like the POST in ShareProcessTemplateToManySpacesBffController, but that route
    /// includes a gitRef segment and this GET does not.
    /// </summary>
    [HttpGet("platformhub/processtemplates/{slug}/share")]
    public async Task<GetSharedSpacesForProcessTemplateBySlugBffResponse> GetSharedSpacesForProcessTemplateBySlugBff(GetSharedSpacesForProcessTemplateBySlugBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        return response;
    }
}
