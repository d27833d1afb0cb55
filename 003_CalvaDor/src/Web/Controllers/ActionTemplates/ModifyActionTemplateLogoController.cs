/*
 * Replaces an action template's logo from an upload. PUT and POST map to the same action, and
 * Consumes limits both to multipart/form-data bodies, rejecting other content types with 415. The
 * bound command goes straight to the mediator, and its response is the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates
{
    public class ModifyActionTemplateLogoController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyActionTemplateLogoController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Modifies an action template's logo
        /// </summary>
        [HttpPut("actiontemplates/{id}/logo")]
        [HttpPost("actiontemplates/{id}/logo")]
        [Consumes("multipart/form-data")]
        public async Task<ModifyActionTemplateLogoResponse> ModifyActionTemplateLogo(
            ModifyActionTemplateLogoCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do(command, cancellationToken);
    }
}
