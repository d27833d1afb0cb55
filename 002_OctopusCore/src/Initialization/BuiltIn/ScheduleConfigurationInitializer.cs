/*
 * Seeds the singleton schedule configuration row on startup if it is absent. Initialize opens a
 * read-committed transaction and loads the row by its singleton id. If a row already exists, it
 * returns without committing. Otherwise it builds a new record whose auto-deploy cursor starts at
 * the event store's current auto id, then inserts it and commits.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn
{
    public class ScheduleConfigurationInitializer : IInitializeRelationalStore
    {
        /// <summary>
        /// Used only to read the current event auto id, through the transaction's DbContext.
        /// </summary>
        readonly IRawEventStore eventStore;
        readonly ILogger logger;

        public ScheduleConfigurationInitializer(IRawEventStore eventStore, ILogger logger)
        {
            this.eventStore = eventStore;
            this.logger = logger;
        }

        public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
        {
            using var transaction =
                await store.BeginTransactionAsync(nameof(ScheduleConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
            // A non-null row means an earlier run already seeded it, so repeated startups change
            // nothing.
            var result = await transaction.LoadAsync<ScheduleConfiguration>(ScheduleConfiguration.SingletonId, cancellationToken);
            if (result is not null)
            {
                return;
            }
            
            logger.Information("Creating default schedule configuration");
            
            // The auto id is read through the same transaction's DbContext that the insert below
            // uses.
            result = new ScheduleConfiguration()
            {
                // By default we will set this to the last eventID that exists so we don't have to look back over all of the events.
                AutoDeployLastProcessedEventAutoId = eventStore.GetCurrentAutoId(transaction.DbContext)
            };
            
            // Nothing is persisted until CommitAsync; if either call throws, the using declaration
            // disposes the transaction without a commit.
            await transaction.InsertAsync(result, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
    }
}
