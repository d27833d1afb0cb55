/*
 * Forces a garbage collection through two POST routes. Both send the same command to the mediator
 * and differ only in what they return to the caller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class TriggerGarbageCollectionController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public TriggerGarbageCollectionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The unversioned route waits for the command, drops its response and always answers 200
        /// with the fixed body { Status = "OK" }, whatever the handler produced.
        /// </summary>
        [HttpPost("serverstatus/gc-collect")]
        public async Task<OkObjectResult> TriggerGarbageCollection_Legacy(TriggerGarbageCollectionCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<TriggerGarbageCollectionCommand, TriggerGarbageCollectionResponse>(command, cancellationToken);

            return Ok(new { Status = "OK" });
        }
        
        /// <summary>
        /// The v1 route returns the handler's TriggerGarbageCollectionResponse itself, so whatever
        /// the handler reports reaches the caller.
        /// </summary>
        [HttpPost("serverstatus/gc-collect/v1")]
        public async Task<TriggerGarbageCollectionResponse> TriggerGarbageCollection(TriggerGarbageCollectionCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<TriggerGarbageCollectionCommand, TriggerGarbageCollectionResponse>(command, cancellationToken);
        }
    }
}
