/*
 * The explicit values fix the number each override type is stored as.
 */
namespace Octopus.Core.Model.DeploymentFreezes
{
    public enum DeploymentFreezeOverrideType
    {
        AutoScale = 0,
        Manual = 1,
    }
}
