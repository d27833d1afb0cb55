/*
 * Reports the number of subscriptions under the "subscriptions" key, either for one space or as a
 * system-wide total from the injected document counter.
 */
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class SubscriptionsCountCollector : ISpaceTelemetryCollector
    {
        public SubscriptionsCountCollector(ICountDocuments<Subscription, string> subscriptionsCounter)
        {
            this.subscriptionsCounter = subscriptionsCounter;
        }

        public string TelemetryKey => "subscriptions";

        public async Task<KeyValuePair<string, object>> CollectForSpace(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Awaiting a completed task gives this async method an await while the counter itself
            // is called synchronously.
            await Task.CompletedTask;

            // The space-wide count is boxed into the pair's object value as returned by the
            // counter.
            var spaceSubscriptionCount = subscriptionsCounter.SpaceWideCount(spaceId);

            return new KeyValuePair<string, object>(TelemetryKey, spaceSubscriptionCount);
        }

        readonly ICountDocuments<Subscription, string> subscriptionsCounter;

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // The system-wide count covers subscriptions in every space, not the sum of separate
            // per-space calls.
            var totalCount = subscriptionsCounter.SystemWideCount();

            return new KeyValuePair<string, object>(TelemetryKey, totalCount);
        }
    }
}
