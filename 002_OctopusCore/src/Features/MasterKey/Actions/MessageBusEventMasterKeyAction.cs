/*
 * Master key action for message bus events. Reset does not re-encrypt anything. It counts the
 * events on the read transaction and, if there are any, deletes every row of dbo.MessageBusEvent
 * on the write transaction. The GetCountAndStream override gives the base class a total count and
 * an untracked stream ordered by SequenceNumber.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.MessageBus;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.MasterKey;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class MessageBusEventMasterKeyAction : AbstractMasterKeyAction<MessageBusEvent, long>
{
    protected override async Task<(int count, IEnumerable<MessageBusEvent> models)> GetCountAndStream(OctopusDbContext dbContext,
        CancellationToken cancellationToken)
    {
        var queryable = dbContext.Set<MessageBusEvent>();
        // The count is a separate query from the stream that follows.
        var count = await queryable.CountAsync(cancellationToken);
        // AsNoTracking stops the context from tracking each streamed event. AsEnumerable defers
        // the query until the stream is enumerated, and ordering by SequenceNumber gives a stable
        // order.
        var entityStream = queryable.AsNoTracking().OrderBy(x => x.SequenceNumber).AsEnumerable();
        return (count, entityStream);
    }

    public MessageBusEventMasterKeyAction(
        IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
    }

    public override async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
    {
        Logger.Information("Dropping message bus events");

        // The count is read on the read transaction, while the delete below runs on the write
        // transaction.
        var count = await TransactionProvider.ReadTransaction.Query<MessageBusEvent>().CountAsync(cancellationToken);

        if (count <= 0)
        {
            Logger.Information("No message bus events to drop");
            // The empty case returns a result built only from the type, the same form as the
            // success path below.
            return new MasterKeyActionResult(typeof(MessageBusEvent));
        }

        Logger.Information("{MessageBusEventCount} message bus event(s) will be dropped", count);
        // This is a raw statement with no filter, so every row is removed, not only the counted
        // ones.
        await TransactionProvider.WriteTransaction.DbContext.Database.ExecuteNonQueryAsync("DELETE FROM [dbo].[MessageBusEvent]", cancellationToken);

        return new MasterKeyActionResult(typeof(MessageBusEvent));
    }
}
