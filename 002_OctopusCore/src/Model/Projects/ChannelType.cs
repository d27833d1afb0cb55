/*
 * Channel kind; Lifecycle 0 and EphemeralEnvironment 1 are pinned explicitly.
 */
namespace Octopus.Core.Model.Projects
{
    public enum ChannelType
    {
        Lifecycle = 0,
        EphemeralEnvironment = 1
    }
}
