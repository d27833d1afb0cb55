/*
 * A once-per-cluster scheduled job that deletes user sessions whose ValidToDate falls before now
 * minus the configured maximum session duration. Each run deletes at most one batch. Trigger
 * records in moreSessionsToCleanup whether more sessions remain, and GetNextRunTime reads that
 * flag to reschedule in 10 seconds or in one day. The flag is the only state the two methods
 * share, so the next run time reflects the most recent Trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ScheduledJobs.Jobs;

public class CleanupOldUserSessionsJob(
    IDocumentStore<UserSession, UserSessionId> userSessionStore,
    IDocumentStore<AuthenticationConfiguration, string> authenticationConfigurationStore,
    TimeProvider timeProvider) : IOnePerClusterJob
{
    /// <summary>
    /// Starts false, so before any Trigger has run the next run is scheduled a day away. A disabled
    /// configuration returns early and leaves the flag unchanged.
    /// </summary>
    private bool moreSessionsToCleanup = false;

    public static readonly TimeSpan RunDelayWhenMoreSessions = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RunDelayWhenNoMoreSessions = TimeSpan.FromDays(1);

    /// <summary>
    /// Batch size, overridable at construction through init; the query fetches one more than this
    /// value.
    /// </summary>
    public int NumSessionsToDeletePerBatch { get; init; } = 200;

    public DateTimeOffset GetNextRunTime()
    {
        var now = timeProvider.GetUtcNow();

        if (!moreSessionsToCleanup)
            return now.Add(RunDelayWhenNoMoreSessions);

        return now.Add(RunDelayWhenMoreSessions);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var authenticationConfiguration = await authenticationConfigurationStore.GetAsync(AuthenticationConfigurationStore.SingletonId, cancellationToken);

        //No cleanup required if it has been disabled
        if (authenticationConfiguration.MaximumSessionDurationInSeconds <= 0)
            return;

        // For example, 3600 seconds gives a one-hour duration.
        var maximumSessionDuration = TimeSpan.FromSeconds(authenticationConfiguration.MaximumSessionDurationInSeconds);
        // With a one-hour duration at 12:00 UTC, the cutoff is 11:00, and only sessions whose
        // ValidToDate is before 11:00 qualify.
        var deleteSessionsOlderThan = timeProvider.GetUtcNow().Subtract(maximumSessionDuration);

        // Sessions are taken oldest LastModified first, so repeated batches work through the
        // backlog in that order.
        var sessionsToDelete = await userSessionStore.Query()
            .Where(s => s.ValidToDate < deleteSessionsOlderThan)
            .OrderBy(s => s.LastModified)
            .Take(NumSessionsToDeletePerBatch + 1) //Get one more than we want to delete, so we can guarantee we delete everything before next time
            .ToListAsync(cancellationToken);

        // With a batch size of 200, fetching 150 rows clears the flag and deletes all 150.
        // Fetching 201 rows sets the flag, drops the extra row and deletes 200, and the next run
        // comes 10 seconds later.
        if (sessionsToDelete.Count <= NumSessionsToDeletePerBatch)
        {
            moreSessionsToCleanup = false;
        }
        else
        {
            moreSessionsToCleanup = true;
            sessionsToDelete.RemoveAt(sessionsToDelete.Count - 1);
        }

        foreach (var sessionToDelete in sessionsToDelete)
        {
            // Each session is removed on its own, one store call per session in the batch.
            await userSessionStore.Remove(sessionToDelete, cancellationToken, true);
        }
    }
}
