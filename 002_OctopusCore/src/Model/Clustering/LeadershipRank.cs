/*
 * A node's rank in a cluster: Follower, which is the default, or Leader.
 */
namespace Octopus.Core.Model.Clustering
{
    public enum LeadershipRank
    {
        Follower,
        Leader
    }
}
