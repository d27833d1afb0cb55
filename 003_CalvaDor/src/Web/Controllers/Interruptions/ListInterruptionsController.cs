/*
 * Lists interruptions for GET interruptions, returning the ResourceCollection held in the Resource
 * of the mediator response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Interruptions
{
    public class ListInterruptionsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ListInterruptionsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The binder attribute names the Ids property through nameof, so renaming that property on
        /// the request keeps this reference in step instead of leaving a stale string.
        /// </summary>
        [HttpGet("interruptions")]
        public async Task<ResourceCollection<InterruptionResource>> ListInterruptions([StringDelimitedByCommaSupportEnabled(nameof(ListInterruptionsRequest.Ids))] ListInterruptionsRequest request, CancellationToken cancellationToken) =>
            (await mediator.Request(request, cancellationToken)).Resource;
    }
}
