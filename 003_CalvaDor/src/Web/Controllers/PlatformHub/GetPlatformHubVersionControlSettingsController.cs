/*
 * Reads the platform hub's version control settings at system scope and returns the resource that
 * the mediator yields.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.PlatformHub;

public class GetPlatformHubVersionControlSettingsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubVersionControlSettingsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/versioncontrol")]
    public async Task<PlatformHubVersionControlSettingsResource> GetPlatformHubVersionControlSettings(
        GetPlatformHubVersionControlSettingsRequest request, CancellationToken cancellationToken)
    {
        // A GET at this path reads the settings. The PUT at the same path, in the modify
        // controller, returns the same resource type.
        return await mediator.Request(request, cancellationToken);
    }
}
