/*
 * Master key action for feeds, keyed by string ids, with the work done by the generic base class.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class FeedMasterKeyAction : AbstractMasterKeyAction<Feed, string>
{
    public FeedMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(Feed feed)
    {
        // Only feeds with a non-blank password value are selected. A null Password gives false
        // through the null-conditional.
        return !string.IsNullOrWhiteSpace(feed.Password?.Value);
    }
}
