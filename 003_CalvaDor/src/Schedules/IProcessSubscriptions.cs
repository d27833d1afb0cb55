/*
 * Processes a list of subscriptions for a processing date, up to a given event auto id.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Subscriptions;

namespace CalvaDor.Schedules
{
    public interface IProcessSubscriptions
    {
        void ProcessSubscriptions(List<Subscription> subscriptions, DateTimeOffset processingDate, long upToEventAutoId);
    }
}
