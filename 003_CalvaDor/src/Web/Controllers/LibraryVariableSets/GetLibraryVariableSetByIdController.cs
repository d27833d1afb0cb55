/*
 * Reads one library variable set on an HTTP GET to libraryvariablesets/{id}. The bound request
 * goes through the mediator's Request call, and only the LibraryVariableSet member of its response
 * is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class GetLibraryVariableSetByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetLibraryVariableSetByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("libraryvariablesets/{id}")]
        public async Task<LibraryVariableSetResource> GetLibraryVariableSetById(GetLibraryVariableSetByIdRequest request, CancellationToken cancellationToken)
        {
            // Whatever the mediator yields for LibraryVariableSet is returned unchanged; nothing
            // here checks it.
            return (await mediator.Request<GetLibraryVariableSetByIdRequest, GetLibraryVariableSetByIdResponse>(request, cancellationToken)).LibraryVariableSet;
        }
    }
}
