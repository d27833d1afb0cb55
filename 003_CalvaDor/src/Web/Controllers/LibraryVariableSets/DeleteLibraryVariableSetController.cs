/*
 * Deletes a library variable set on an HTTP DELETE to libraryvariablesets/{id}, passing the bound
 * command to the mediator's Do call.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class DeleteLibraryVariableSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public DeleteLibraryVariableSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("libraryvariablesets/{id}")]
        public async Task DeleteLibraryVariableSet(DeleteLibraryVariableSetCommand command, CancellationToken cancellationToken)
        {
            // The response is awaited but discarded, so the action returns no body; a failure
            // shows up only as an exception from the mediator.
            await mediator.Do<DeleteLibraryVariableSetCommand, DeleteLibraryVariableSetResponse>(command, cancellationToken);
        }
    }
}
