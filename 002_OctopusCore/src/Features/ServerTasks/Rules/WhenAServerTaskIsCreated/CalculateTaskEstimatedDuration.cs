/*
 * Reacts to a newly created server task by computing its estimated run time and writing it onto
 * the row tracked by the current database context. The estimate is calculated from the event's
 * task object, but the value is set on the entity found in the context. That makes the change part
 * of that context's unit of work rather than a change to the event's copy.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;

namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCreated
{
    public class CalculateTaskEstimatedDuration : IHandleDomainEvent<ServerTaskCreatedDomainEvent>
    {
        readonly IEstimatedTaskDurationCalculator estimatedTaskDurationCalculator;
        readonly IOctopusDbContextProvider dbContextProvider;

        public CalculateTaskEstimatedDuration(IOctopusDbContextProvider dbContextProvider, IEstimatedTaskDurationCalculator estimatedTaskDurationCalculator)
        {
            this.estimatedTaskDurationCalculator = estimatedTaskDurationCalculator;
            this.dbContextProvider = dbContextProvider;
        }

        public async Task Handle(ServerTaskCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var dbContext = await dbContextProvider.GetAsync(cancellationToken);
            var estimatedDuration = await estimatedTaskDurationCalculator.Calculate(domainEvent.ServerTask, cancellationToken);

            // FindAsync takes the key as an array; if no row is found, the handler does nothing
            // and the estimate is dropped.
            var serverTask = await dbContext.Set<ServerTask>().FindAsync([domainEvent.ServerTask.Id], cancellationToken);

            if (serverTask is null) return;
            
            // Fractional seconds are truncated by the cast, e.g. 90.7 seconds is stored as 90.
            serverTask.EstimatedDurationSeconds = (int)estimatedDuration.TotalSeconds;
            dbContext.ChangeTracker.GetEntryOrThrow(serverTask).DetectAggregateChanges();
        }
    }
}
