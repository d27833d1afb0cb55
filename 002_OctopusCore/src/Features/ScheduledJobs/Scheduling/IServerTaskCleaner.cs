/*
 * Cleans up server tasks for a given task name. The second method also returns a CleanupResult
 * saying whether cleanup is done, or why it is not.
 */
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

public interface IServerTaskCleaner
{
    Task PerformCleanup(string taskName, CancellationToken cancellationToken);
    Task<CleanupResult> PerformCleanupAndCheckCompletion(string taskName, CancellationToken cancellationToken);
}
