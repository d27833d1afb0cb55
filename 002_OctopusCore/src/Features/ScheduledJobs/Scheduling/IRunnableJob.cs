/*
 * Defines the possible results of a cleanup pass, and the contract for a job that reports its next
 * run time and can be triggered. CleanupResult tells a finished cleanup apart from two reasons why
 * it is not finished yet.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

public enum CleanupResult
{
    Clean,
    OutstandingTasksAreStillRunning,
    LastTaskFinishedOnlyRecently
}

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public interface IRunnableJob
{
    DateTimeOffset GetNextRunTime();
    Task Trigger(CancellationToken cancellationToken);
}
