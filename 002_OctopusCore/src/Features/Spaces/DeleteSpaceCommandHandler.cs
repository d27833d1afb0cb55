/*
 * Deletes a space: the command's Id and cancellation token go to the injected space deleter, and
 * an empty response is returned only after that awaited deletion finishes; an exception from the
 * deleter propagates out instead.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces
{
    class DeleteSpaceCommandHandler : IHandleCommand<DeleteSpaceCommand, DeleteSpaceResponse>
    {
        readonly ISpaceDeleter spaceDeleter;

        public DeleteSpaceCommandHandler(ISpaceDeleter spaceDeleter)
        {
            this.spaceDeleter = spaceDeleter;
        }

        public async Task<DeleteSpaceResponse> Handle(DeleteSpaceCommand command, CancellationToken cancellationToken)
        {
            //Validation performed at command level
            await spaceDeleter.Delete(command.Id, cancellationToken);

            return new DeleteSpaceResponse();
        }
    }
}
