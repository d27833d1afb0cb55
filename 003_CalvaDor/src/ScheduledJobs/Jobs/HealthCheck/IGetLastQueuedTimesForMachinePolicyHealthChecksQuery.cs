/*
 * Contract returning last queued machine-policy health check times as the nested LastQueuedTimes
 * type.
 */
namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck;

public interface IGetLastQueuedTimesForMachinePolicyHealthChecksQuery
{
    GetLastQueuedTimesForMachinePolicyHealthChecksQuery.LastQueuedTimes GetLastQueuedTimes();
}
