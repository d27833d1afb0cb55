/*
 * Tracks one event retention business process as an aggregate. TimePasses raises a domain event
 * that carries the run, so handlers do the work. Complete marks the run completed, stores its
 * result and schedules the next run time.
 */
using Octopus.Core.EventRetention.MessageContracts;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Core.Model;

namespace Octopus.Core.Model.EventRetentionRun;

/// <summary>
/// Excluded from automatic auditing and from audit document-type filters.
/// </summary>
[SkipAutomaticAuditing]
public class EventRetentionRun : Aggregate, IBusinessProcess, IId<EventRetentionRunId>, IAmExcludedFromAuditFilterDocumentTypes
{
    public EventRetentionRun(EventRetentionRunId id)
    {
        this.Id = id;
    }

    public EventRetentionRunId Id { get; }

    public BusinessProcessState BusinessProcessState { get; private set; }

    /// <summary>
    /// The date this run will check for expired rows
    /// </summary>
    public DateTimeOffset NextRunTime { get; private set; }

    /// <summary>
    /// Indicates the result from the <see cref="Complete"/>
    /// </summary>
    public EventRetentionRunResult? RunResult { get; private set; }

    public void TimePasses(DateTimeOffset now)
    {
        // Publish the domain event
        DomainEvents.Raise(new EventRetentionRunTimePassedDomainEvent(this));
    }

    /// <summary>
    /// The delay is chosen by result. With completedAt at 10:00 and a betweenExportBatchDelay of 1
    /// minute, CompletedWithMoreBatches gives a NextRunTime of 10:01. Failed uses
    /// idleDelayAfterUnexpectedError, and every other result uses idleDelay.
    /// </summary>
    public void Complete(EventRetentionRunResult result, DateTimeOffset completedAt, TimeSpan idleDelay, TimeSpan idleDelayAfterUnexpectedError, TimeSpan betweenExportBatchDelay)
    {
        BusinessProcessState = BusinessProcessState.Completed;
        RunResult = result;

        var delay = result switch
        {
            EventRetentionRunResult.CompletedWithMoreBatches => betweenExportBatchDelay,
            EventRetentionRunResult.Failed => idleDelayAfterUnexpectedError,
            _ => idleDelay
        };

        NextRunTime = completedAt.Add(delay);
    }
}
