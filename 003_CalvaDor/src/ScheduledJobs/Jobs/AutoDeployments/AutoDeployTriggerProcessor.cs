/*
 * Turns events in a range of auto ids into auto-deploy queue items and adds them to the store
 * within one unit of work. The queue reader later groups and processes these items. The query
 * decides which events produce items; this class only persists what it returns.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using AutoDeployQueueItem = Octopus.Core.Model.AutoDeployQueueItem.AutoDeployQueueItem;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployTriggerProcessor : IProcessEvents
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public AutoDeployTriggerProcessor(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Both bounds are passed straight to the query, which decides how a null last-pass id is
        /// treated.
        /// </summary>
        public async Task ProcessEvents(long? lastPassEventAutoId, long upToEventAutoId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<ITriggeredTargetsQueueItemsQuery, IDocumentStore<AutoDeployQueueItem, string>>(
                async (triggeredTargetsQueueItemsQuery, queueItemStore, ct) =>
                {
                    var queueItems = await triggeredTargetsQueueItemsQuery.GetQueueItems(lastPassEventAutoId, upToEventAutoId, taskLog, cancellationToken);

                    foreach (var queueItem in queueItems)
                    {
                        // Items are added one at a time to the same store inside the single unit
                        // of work started above.
                        await queueItemStore.Add(queueItem, ct);
                    }
                },
                cancellationToken, "ProcessEvents");
        }
    }
}
