namespace Octopus.Core.Model.ServerTasks
{
    /// <summary>
    /// Why the cluster service dropped a task whose node went away: the node stopped
    /// heartbeating, or it is no longer in the cluster at all.
    /// </summary>
    public enum OfflineDropReason
    {
        TaskTimedOut,
        NodeNoLongerExistsInCluster
    }
}
