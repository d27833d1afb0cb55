namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

/// <summary>
/// A scheduled job that runs on every node of the cluster: each node keeps its own schedule for it
/// in memory (OnEveryNodeJobCoordinator). The job runner calls it as an <see cref="IRunnableJob"/>,
/// so every such job is one.
/// </summary>
public interface IEveryNodeJob : IRunnableJob
{
}
