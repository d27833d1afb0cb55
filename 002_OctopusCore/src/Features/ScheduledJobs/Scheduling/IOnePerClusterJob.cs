namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

/// <summary>
/// A scheduled job that runs on one node of the cluster at a time: the node holding the
/// scheduler's cluster-wide lock runs it when it is due (OnePerClusterJobCoordinator). The job
/// runner calls it as an <see cref="IRunnableJob"/>, so every such job is one.
/// </summary>
public interface IOnePerClusterJob : IRunnableJob
{
}
