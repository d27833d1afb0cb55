/*
 * Returns every action template in a space as a read-only collection by handing the bound request
 * to the mediator and passing on its ActionTemplates.
 */
using System.Collections.Generic;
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
    public class GetAllActionTemplatesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllActionTemplatesController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Gets all the action templates in alphabetical order.
        /// </summary>
        [HttpGet("actiontemplates/all")]
        public async Task<IReadOnlyCollection<ActionTemplateResource>> GetAllActionTemplates(GetAllActionTemplatesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The collection is returned as the mediator gave it; this method neither sorts nor
            // filters, so any ordering comes from the handler.
            return response.ActionTemplates;
        }
    }
}
