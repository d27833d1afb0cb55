/*
 * An experimental v2 search over action templates in a space: the V2 request goes to the mediator,
 * and its ActionTemplates are returned unchanged.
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
    /// <summary>
    /// The base is SpaceScopedApiController rather than the default-space variant used by the v1
    /// search, and the route ends in search/v2, so both versions can stand side by side.
    /// </summary>
    [ExperimentalApi]
    public class SearchActionTemplatesV2Controller : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public SearchActionTemplatesV2Controller(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Search the action templates in the supplied search context.
        /// </summary>
        [HttpGet("actiontemplates/search/v2")]
        public async Task<IReadOnlyCollection<ActionTemplateSearchResource>> SearchActionTemplates(
            SearchActionTemplatesRequestV2 request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            return response.ActionTemplates;
        }
    }
}
