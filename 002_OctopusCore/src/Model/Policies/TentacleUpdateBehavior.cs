/*
 * Agent update choice; NeverUpdate is first, so a zero value never updates.
 */
namespace Octopus.Core.Model.Policies
{
    public enum TentacleUpdateBehavior
    {
        NeverUpdate,
        Update
    }
}
