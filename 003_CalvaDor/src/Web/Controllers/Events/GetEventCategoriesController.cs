/*
 * Serves GET events/categories without requiring authentication, passing the bound request through
 * the mediator and returning the response's EventCategories unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Events
{
    public class GetEventCategoriesController: MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetEventCategoriesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// AllowAnonymous skips ASP.NET Core authorization for this action, so callers without
        /// credentials can list categories.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("events/categories")]
        public async Task<IReadOnlyList<EventCategoryResource>> GetEventCategories(GetEventCategoriesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetEventCategoriesRequest, GetEventCategoriesResponse>(request, cancellationToken);
            // Returned directly with no ToList, so the response property has to already be typed
            // as a read-only list for this to compile.
            return response.EventCategories;
        }
    }
}
