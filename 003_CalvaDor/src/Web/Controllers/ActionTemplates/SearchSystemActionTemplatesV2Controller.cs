/*
 * An experimental v2 search over action templates at system scope, outside any space: the system
 * V2 request goes to the mediator, and its ActionTemplates are returned.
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
    /// This shares the route text actiontemplates/search/v2 with the space-scoped v2 search; only
    /// their base controllers, which differ in scope, keep the two endpoints apart.
    /// </summary>
    [ExperimentalApi]
    public class SearchSystemActionTemplatesV2Controller : SystemScopedApiController
    {
        readonly IMediator mediator;

        public SearchSystemActionTemplatesV2Controller(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Search the action templates in the supplied search context.
        /// </summary>
        [HttpGet("actiontemplates/search/v2")]
        public async Task<IReadOnlyCollection<ActionTemplateSearchResource>> SearchSystemActionTemplates(
            SearchSystemActionTemplatesRequestV2 request,
            CancellationToken cancellationToken)
        {
            // The system request type, not the space one, is bound here, so no space id is part of
            // the search.
            var response = await mediator.Request(request, cancellationToken);

            return response.ActionTemplates;
        }
    }
}
