/*
 * Names the three places that can use a package during an action update.
 */
namespace Octopus.Core.Resources
{
    public enum ActionUpdatePackageUsedBy
    {
        ProjectVersionStrategy,
        ProjectReleaseCreationStrategy,
        ChannelRule
    }
}
