/*
 * Keeps link rows for events and deployments in step with their documents inside the caller's
 * transaction. PopulateRelatedDocuments dispatches on the exact runtime type. Each handler deletes
 * every existing link row for the document id, then inserts one row per related id in batches.
 * Documents of any other type are left untouched.
 */
using System.Linq;
using Nevermore;
using Octopus.Data.Model;
using Nevermore.RelatedDocuments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Shared.Util;

namespace Octopus.Core.RelationalStorage
{
    public class RelatedDocumentStore : IRelatedDocumentStore
    {
        public void PopulateRelatedDocuments<TDocument>(IRelationalTransaction transaction, TDocument instance)
            where TDocument : class, IId
        {
            // The comparison is on exact type, so a subclass of Event or Deployment matches
            // neither branch and gets no link rows.
            if (instance.GetType() == typeof(Event))
            {
                var eventInstance = instance as Event;
                PopulateEventRelatedDocuments(transaction, eventInstance);
            }
            else if (instance.GetType() == typeof(Deployment))
            {
                var deploymentInstance = instance as Deployment;
                PopulateDeploymentRelatedMachines(transaction, deploymentInstance);
            }
        }

        void PopulateDeploymentRelatedMachines(IRelationalTransaction transaction,
            Deployment deployment)
        {
            // Deleting first makes each save replace the link set instead of adding to it, so
            // repeated saves leave no stale rows. Duplicate ids within DeployedToMachineIds are
            // still inserted as separate rows.
            transaction
                .DeleteQuery<DeploymentRelatedMachine>()
                .Where("[DeploymentId] = @deploymentId")
                .Parameter("deploymentId", deployment.Id)
                .Delete();

            if (deployment.DeployedToMachineIds.Any())
            {
                // Rows are inserted group by group as BatchWithBlockSize yields them, with 500 as
                // the block size. Every InsertMany call runs in the same transaction as the delete
                // above.
                foreach (var batch in deployment.DeployedToMachineIds
                    .Select(machineId => new DeploymentRelatedMachine
                    {
                        MachineId = machineId,
                        DeploymentId = deployment.Id
                    })
                    .BatchWithBlockSize(500))
                {
                    transaction.InsertMany(batch.ToArray());
                }
            }
        }

        void PopulateEventRelatedDocuments(IRelationalTransaction transaction,
            Event @event)
        {
            transaction
                .DeleteQuery<EventRelatedDocument>()
                .Where("[EventId] = @eventId")
                .Parameter("eventId", @event.Id)
                .Delete();

            // When the list is empty, the delete above leaves the event with no link rows at all.
            if (@event.RelatedDocumentIds.Any())
            {
                foreach (var batch in @event.RelatedDocumentIds
                    .Select(relatedDocumentId => new EventRelatedDocument
                    {
                        RelatedDocumentId = relatedDocumentId,
                        EventId = @event.Id
                    })
                    .BatchWithBlockSize(500))
                {
                    transaction.InsertMany(batch.ToArray());
                }
            }
        }
    }
}
