/*
 * Reports how a project template is shared: the bound request goes to the mediator, and its
 * response object is returned whole as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetProjectTemplateSharingConfigurationController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateSharingConfigurationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route has no {gitRef} segment. Its path otherwise matches the share controller's POST
    /// route, which differs only in that segment and in the HTTP method.
    /// </summary>
    [HttpGet("platformhub/projecttemplates/{slug}/share")]
    public async Task<GetProjectTemplateSharingConfigurationResponse> GetProjectTemplateSharingConfiguration(GetProjectTemplateSharingConfigurationRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetProjectTemplateSharingConfigurationRequest, GetProjectTemplateSharingConfigurationResponse>(request, cancellationToken);
    }
}
