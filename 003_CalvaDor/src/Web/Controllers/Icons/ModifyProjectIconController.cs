/*
 * Sets a project's icon. The command, whose route names the project, is handed to the mediator,
 * and its response is returned unchanged. The controller derives from the space-scoped base.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Icons;

public class ModifyProjectIconController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ModifyProjectIconController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// A POST to the project's logo/icon path; the mediator's response is the body.
    /// </summary>
    [HttpPost("projects/{projectId}/logo/icon")]
    public async Task<ModifyProjectIconResponse> ModifyProjectIcon(ModifyProjectIconCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ModifyProjectIconCommand, ModifyProjectIconResponse>(command, cancellationToken);
}
