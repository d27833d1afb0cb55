/*
 * Replaces an action template's logo through an experimental v2 route. It accepts PUT or POST with
 * a multipart/form-data body and passes the V2 command straight to the mediator.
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
    /// <summary>
    /// This derives from MixedScopedApiController rather than the space-scoped base of the v1 logo
    /// route, and it uses the V2 command and response contracts, so the two routes can change
    /// independently.
    /// </summary>
    [ExperimentalApi]
    public class ModifyActionTemplateLogoV2Controller : MixedScopedApiController
    {
        readonly IMediator mediator;

        public ModifyActionTemplateLogoV2Controller(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Modifies an action template's logo
        /// </summary>
        [HttpPut("actiontemplates/{id}/logo/v2")]
        [HttpPost("actiontemplates/{id}/logo/v2")]
        [Consumes("multipart/form-data")]
        public async Task<ModifyActionTemplateLogoResponseV2> ModifyActionTemplateLogo(
            ModifyActionTemplateLogoCommandV2 command,
            CancellationToken cancellationToken) =>
            await mediator.Do(command, cancellationToken);
    }
}
