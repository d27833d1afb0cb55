/*
 * Handles a command that appends one message to a deployment's task log. It looks up the log by
 * the command's correlation id, converts the message-contract log category into the Octopus
 * diagnostics category, writes the message on a thread-pool task and returns an empty response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using LogCategory = Octopus.Diagnostics.LogCategory;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class AddDeploymentTaskLogEntryCommandHandler : IHandleCommand<AddDeploymentTaskLogEntryCommand, AddDeploymentTaskLogEntryResponse>
    {
        readonly ITaskLogFactory taskLogFactory;

        public AddDeploymentTaskLogEntryCommandHandler(
            ITaskLogFactory taskLogFactory)
        {
            this.taskLogFactory = taskLogFactory;
        }

        public async Task<AddDeploymentTaskLogEntryResponse> Handle(AddDeploymentTaskLogEntryCommand command, CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Get(command.CorrelationId);

            // Only these five categories are mapped. Any other value, such as an undefined number
            // cast to the contract enum, throws ArgumentException before anything is written.
            LogCategory category = command.Category switch
            {
                CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.LogCategory.Error => LogCategory.Error,
                CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.LogCategory.Fatal => LogCategory.Fatal,
                CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.LogCategory.Info => LogCategory.Info,
                CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.LogCategory.Verbose => LogCategory.Verbose,
                CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.LogCategory.Warning => LogCategory.Warning,
                _ => throw new ArgumentException($"LogCategory {command.Category} cannot be mapped"),
            };

            // The write runs through Task.Run. The token can stop the work only if it is cancelled
            // before the work starts; it does not interrupt a write that is already running.
            await Task.Run(
                () => { taskLog.Write(category, command.Message); },
                cancellationToken
            );


            var response = new AddDeploymentTaskLogEntryResponse();

            return response;
        }
    }
}
