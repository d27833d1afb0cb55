/*
 * Replaces a project's logo from a multipart form upload. It accepts both PUT and POST on the same
 * route and sends the bound command through the mediator's Do path.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class ModifyProjectLogoController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyProjectLogoController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("projects/{projectId}/logo")]
        [HttpPost("projects/{projectId}/logo")]
        [Consumes("multipart/form-data")]
        public async Task ModifyProjectLogo(ModifyProjectLogoCommand command, CancellationToken cancellationToken) =>
            await mediator.Do<ModifyProjectLogoCommand, ModifyProjectLogoResponse>(command, cancellationToken);
    }
}
