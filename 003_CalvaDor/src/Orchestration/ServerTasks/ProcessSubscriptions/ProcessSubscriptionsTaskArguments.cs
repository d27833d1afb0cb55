/*
 * Holds the inputs for one subscription processing run: the processing date and the upper bound on
 * event ids.
 */
using System;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions
{
    public class ProcessSubscriptionsTaskArguments
    {
        public DateTimeOffset ProcessingDate { get; set; }
        public long UpToEventAutoId { get; set; }
    }
}
