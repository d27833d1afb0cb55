/*
 * Deletes the tag set named by {id} through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class DeleteTagSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteTagSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("tagsets/{id}")]
        public async Task DeleteTagSet(DeleteTagSetCommand command, CancellationToken cancellationToken)
        {
            // The DeleteTagSetResponse is awaited and then dropped. The action returns a plain
            // Task, so the client gets an empty body on success.
            await mediator.Do<DeleteTagSetCommand, DeleteTagSetResponse>(command, cancellationToken);
        }
    }
}
