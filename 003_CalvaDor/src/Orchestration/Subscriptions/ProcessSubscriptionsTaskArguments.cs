/*
 * Carries a subscription run's processing date and highest event auto id.
 */
using System;

namespace CalvaDor.Orchestration.Subscriptions
{
    public class ProcessSubscriptionsTaskArguments
    {
        public DateTimeOffset ProcessingDate { get; set; }
        public long UpToEventAutoId { get; set; }
    }
}
