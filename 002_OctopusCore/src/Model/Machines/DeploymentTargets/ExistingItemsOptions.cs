/*
 * Chooses between union and intersection when combining with existing items.
 */
namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public enum ExistingItemsOptions
    {
        Union,
        Intersect
    }
}
