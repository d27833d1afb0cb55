/*
 * Contract that synchronously returns, per space, the last queued time of cloud target health
 * checks.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck;

public interface IGetLastQueuedTimesForCloudTargetHealthChecksQuery
{
    IDictionary<SpaceId, DateTimeOffset> Execute();
}
