/*
 * Reacts to every server task creation event and, for tasks named "BulkDeployment", points the
 * matching bulk deployment at the new task and the current user. It reads the bulk deployment id
 * from the task's arguments, loads the document, changes UserId and TaskId where they differ, and
 * writes it back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Projects.BulkDeployment
{
    public class UpdateBulkDeploymentOnRetryHandler : IHandleDomainEvent<ServerTaskCreatedDomainEvent>
    {
        private readonly IDocumentStore<Core.Model.Projects.BulkDeployment.BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore;
        private readonly IServerTaskRegistrations serverTaskRegistrations;
        private readonly IOctopusPrincipalInternal octopusPrincipal;

        public UpdateBulkDeploymentOnRetryHandler(
            IDocumentStore<Core.Model.Projects.BulkDeployment.BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore,
            IServerTaskRegistrations serverTaskRegistrations,
            IOctopusPrincipalInternal octopusPrincipal)
        {
            this.bulkDeploymentDocumentStore = bulkDeploymentDocumentStore;
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.octopusPrincipal = octopusPrincipal;
        }

        public async Task Handle(ServerTaskCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var serverTask = domainEvent.ServerTask;
            // Other task kinds carry other argument types, so returning here keeps them away from
            // the cast below.
            if (serverTask.Name != "BulkDeployment")
            {
                return;
            }

            // Item2 of the returned pair holds the task's arguments; the direct cast throws
            // InvalidCastException if they are not BulkDeploymentTaskArguments.
            var bulkDeploymentArgs = (BulkDeploymentTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(serverTask).Item2;
            var bulkDeploymentId = bulkDeploymentArgs.BulkDeploymentId.ToBulkDeploymentId();
            var bulkDeployment = await bulkDeploymentDocumentStore.GetAsync(bulkDeploymentId, cancellationToken);
            
            // update the userId to the user that is retrying in a BulkDeployment
            var userId = octopusPrincipal.Id.ToUserId();
            if (userId != bulkDeployment.UserId)
            {
                bulkDeployment.ChangeUserIdToRetryingUser(userId);
            }
            
            // Update the serverTask to be the new retry server task
            if (domainEvent.ServerTask.Id.ToServerTaskId() != bulkDeployment.TaskId)
            {
                bulkDeployment.ChangeToRetryingServerTask(domainEvent.ServerTask.Id.ToServerTaskId());
            }
            
            // The document is written back even when neither id changed.
            await bulkDeploymentDocumentStore.Update(bulkDeployment, cancellationToken);
        }
    }
}
