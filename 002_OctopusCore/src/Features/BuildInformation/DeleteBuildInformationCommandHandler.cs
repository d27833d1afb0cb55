/*
 * Deletes a single build information record by wrapping its Id in a one-element array with the
 * same space and dispatching the bulk delete command through the mediator. The bulk response is
 * discarded and an empty response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using CalvaDor.Extensibility.Mediator;


namespace Octopus.Core.Features.BuildInformation
{
    public class DeleteBuildInformationCommandHandler : IHandleCommand<DeleteBuildInformationCommand, DeleteBuildInformationResponse>
    {
        private readonly IMediator mediator;

        public DeleteBuildInformationCommandHandler(IMediator mediator) 
        {
            this.mediator = mediator;
        }

        public async Task<DeleteBuildInformationResponse> Handle(DeleteBuildInformationCommand command, CancellationToken cancellationToken)
        {
            // Any validation or deletion behaviour comes from the bulk handler, which this call
            // awaits before returning.
            await mediator.Do<BulkDeleteBuildInformationCommand, BulkDeleteBuildInformationResponse>(new BulkDeleteBuildInformationCommand(
                new[] { command.Id },
                command.SpaceId), cancellationToken);

            return new DeleteBuildInformationResponse();
        }
    }
}
