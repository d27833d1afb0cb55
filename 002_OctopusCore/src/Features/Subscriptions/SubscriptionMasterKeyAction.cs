/*
 * Selects which subscriptions the master key action base class handles: only those whose webhook
 * header value is flagged sensitive.
 */
using Octopus.Core.Features.MasterKey;
using Octopus.Core.Features.MasterKey.Actions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Serilog;

namespace Octopus.Core.Features.Subscriptions
{
    public class SubscriptionMasterKeyAction : AbstractMasterKeyAction<Subscription, string>
    {
        public SubscriptionMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
        {
        }

        protected override bool ShouldHandle(Subscription subscription)
        {
            // The null-conditional chain yields false when the nested subscription or the header
            // value is missing.
            return subscription.EventNotificationSubscription?.WebhookHeaderValue?.IsSensitive == true;
        }
    }
}
