/*
 * Searches action templates within a space through the default-space base controller. The bound
 * search request goes to the mediator, and its matches are returned.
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
    public class SearchActionTemplatesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public SearchActionTemplatesController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Search the action templates in the supplied search context.
        /// </summary>
        [HttpGet("actiontemplates/search")]
        public async Task<IReadOnlyCollection<ActionTemplateSearchResource>> SearchActionTemplates(
            SearchActionTemplatesRequest request,
            CancellationToken cancellationToken)
        {
            // The request is sent as bound; this method adds no paging, filtering or ordering of
            // its own, so the handler alone decides what the result contains.
            var response = await mediator.Request(request, cancellationToken);

            return response.ActionTemplates;
        }
    }
}
