/*
 * Opens a new block with the given heading inside a deployment's task log. It returns the block's
 * own correlation id, converted into the message-contract form.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class CreateDeploymentTaskLogBlockCommandHandler : IHandleCommand<CreateDeploymentTaskLogBlockCommand, CreateDeploymentTaskLogBlockResponse>
    {
        readonly ITaskLogFactory taskLogFactory;

        public CreateDeploymentTaskLogBlockCommandHandler(
            ITaskLogFactory taskLogFactory)
        {
            this.taskLogFactory = taskLogFactory;
        }

        public async Task<CreateDeploymentTaskLogBlockResponse> Handle(CreateDeploymentTaskLogBlockCommand command, CancellationToken cancellationToken)
        {
            // The parent log is looked up on the calling thread, and the block is created inside
            // Task.Run. The token only prevents the creation from starting.
            var taskLog = taskLogFactory.Get(command.CorrelationId);

            return await Task.Run(() =>
            {
                var log = taskLogFactory.CreateBlock(taskLog, command.Heading);

                // The response carries the correlation id of the new child block, not the
                // correlation id from the command.
                return new CreateDeploymentTaskLogBlockResponse(log.CorrelationId.ToCorrelationId());
            }, cancellationToken);
        }
    }
}
