/*
 * A BFF endpoint that lists the version numbers of one action template in a space, as plain
 * integers, by passing the bound request to the mediator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates.Bff
{
    public class GetActionTemplateVersionsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetActionTemplateVersionsBffController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Returns all versions of an action template for a given Space
        /// </summary>
        [HttpGet("actiontemplates/{id}/versions")]
        public async Task<int[]> GetActionTemplateVersionsBff(GetActionTemplateVersionsBffRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only numbers go out, for example [1, 2, 3], so the client fetches a template
            // separately to see a version's content.
            return response.Versions;
        }
    }
}
