/*
 * Creates a library variable set on an HTTP POST. The bound command goes to the mediator's Do
 * call, and the resource it returns is sent back as a CreatedResult whose location is that
 * resource's Self link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class CreateLibraryVariableSetsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public CreateLibraryVariableSetsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("libraryvariablesets")]
        public async Task<CreatedResult<LibraryVariableSetResource>> CreateLibraryVariableSets(CreateLibraryVariableSetsCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateLibraryVariableSetsCommand, CreateLibraryVariableSetsResponse>(command, cancellationToken);
            // The location is the Self link's ToString() value, so the client receives the same
            // address the resource lists for itself.
            return new CreatedResult<LibraryVariableSetResource>(response.Resource.Links["Self"].ToString(), response.Resource);
        }
    }
}
