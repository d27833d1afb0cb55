/*
 * Replaces the platform hub's version control settings with an HTTP PUT and returns the resulting
 * settings resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.PlatformHub;

public class ModifyPlatformHubVersionControlSettingsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyPlatformHubVersionControlSettingsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("platformhub/versioncontrol")]
    public async Task<PlatformHubVersionControlSettingsResource> ModifyPlatformHubVersionControlSettings(
        ModifyPlatformHubVersionControlSettingsCommand command, CancellationToken cancellationToken)
    {
        // Uses Do, the command path, and echoes the mediator's resource back so the caller sees
        // the stored settings.
        return await mediator.Do(command, cancellationToken);
    }
}
