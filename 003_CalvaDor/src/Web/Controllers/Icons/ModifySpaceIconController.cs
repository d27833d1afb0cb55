/*
 * Sets a space's icon through the mediator and returns its response. The controller derives from
 * the system-scoped base, and the target space is named by the spaceId route segment.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Icons;

public class ModifySpaceIconController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifySpaceIconController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// A POST to the space's logo/icon path; the mediator's response is returned as is.
    /// </summary>
    [HttpPost("spaces/{spaceId}/logo/icon")]
    public async Task<ModifySpaceIconResponse> ModifySpaceIcon(ModifySpaceIconCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ModifySpaceIconCommand, ModifySpaceIconResponse>(command, cancellationToken);
}
