/*
 * Exposes two GET routes that read all library variable sets through the same mediator request.
 * The legacy route returns just the LibraryVariableSets array. The v1 route also accepts POST,
 * carries AllowGuest, and returns the whole response object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class GetAllLibraryVariableSetsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetAllLibraryVariableSetsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The binder attribute is given the request's Ids property name; the v1 action below binds
        /// its request without it.
        /// </summary>
        [HttpGet("libraryvariablesets/all")]
        public async Task<LibraryVariableSetResource[]> GetAllLibraryVariableSets_Legacy([StringDelimitedByCommaSupportEnabled(nameof(GetAllLibraryVariableSetsRequest.Ids))] GetAllLibraryVariableSetsRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetAllLibraryVariableSetsRequest, GetAllLibraryVariableSetsResponse>(request, cancellationToken)).LibraryVariableSets;
        }

        [HttpGet("libraryvariablesets/all/v1")]
        [HttpPost("libraryvariablesets/all/v1")]
        [AllowGuest]
        public async Task<GetAllLibraryVariableSetsResponse> GetAllLibraryVariableSets(GetAllLibraryVariableSetsRequest request, CancellationToken cancellationToken)
        {
            // The full response is returned, so clients of this route see every member of it, not
            // only the array.
            return await mediator.Request<GetAllLibraryVariableSetsRequest, GetAllLibraryVariableSetsResponse>(request, cancellationToken);
        }
    }
}
