/*
 * Deletes related-document rows whose event no longer exists, in one transaction, and logs the
 * removed count and the elapsed clock time.
 */
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Time;

namespace Octopus.Core.Model.Events.EventStoreCleaner;

public class EventStoreCleaner : IEventStoreCleaner
{
    readonly IRawRelationalStore store;
    readonly IClock clock;

    public EventStoreCleaner(IRawRelationalStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
    }

    /// <summary>
    /// Events themselves are removed by the event retention run; this removes the related-document
    /// rows left behind by events that no longer exist.
    /// </summary>
    public void Execute(ITaskLog taskLog)
    {
        var started = clock.GetUtcTime();
        taskLog.Info("Removing related document entries of events that no longer exist.");

        // NOT EXISTS keeps any row whose EventId still matches an Event, so with no orphans zero
        // rows are deleted and 0 is logged.
        const string sql = "DELETE FROM [EventRelatedDocument] WHERE NOT EXISTS (SELECT 1 FROM [Event] WHERE [Event].[Id] = [EventRelatedDocument].[EventId])";
        using var transaction = store.BeginTransaction($"{GetType()}.{nameof(Execute)}");
#pragma warning disable CS0618 // the cleaner's interface is synchronous
        var count = transaction.DbContext.Database.ExecuteNonQuery(sql);
#pragma warning restore CS0618
        // The delete is persisted only once committed here, so an exception before this line
        // leaves it uncommitted.
        transaction.Commit();

        // The elapsed time is the difference of two clock readings in short general format, e.g.
        // 0:00:01.5 for one and a half seconds.
        taskLog.Info($"Removed {count} related document entries in {clock.GetUtcTime() - started:g}.");
    }
}
