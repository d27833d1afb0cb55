/*
 * Handles PUT for an action template. The bound command, carrying the id from the route, goes to
 * the mediator, and the updated template resource is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates
{
    public class ModifyActionTemplateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyActionTemplateController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Modifies an action template
        /// </summary>
        [HttpPut("actiontemplates/{id}")]
        public async Task<ActionTemplateResource> ModifyActionTemplate(
            ModifyActionTemplateCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // Only Resource from the response reaches the caller; the other members of the
            // response are not serialized by this route.
            return response.Resource;
        }
    }
}
