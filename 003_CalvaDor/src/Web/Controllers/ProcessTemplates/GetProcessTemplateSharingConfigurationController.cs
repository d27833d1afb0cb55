/*
 * Serves a GET for the sharing configuration of a process template by slug, delegating to the
 * mediator and returning its response directly.
 */
#nullable enable
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class GetProcessTemplateSharingConfigurationController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateSharingConfigurationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unlike the create, modify and by-slug routes, this route has no git reference segment, so
    /// only the slug comes from the path.
    /// </summary>
    [HttpGet("platformhub/processtemplates/{slug}/share")]
    public async Task<GetProcessTemplateSharingConfigurationResponse> GetProcessTemplateSharingConfiguration(GetProcessTemplateSharingConfigurationRequest request, CancellationToken cancellationToken)
    {
        return (await mediator.Request<GetProcessTemplateSharingConfigurationRequest, GetProcessTemplateSharingConfigurationResponse>(request, cancellationToken));
    }
}
