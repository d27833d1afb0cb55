using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable]
    public partial class ReleaseCreationStrategy : IDeepCloneable<ReleaseCreationStrategy>
    {
        /// <summary>
        /// Optional: may be null.
        /// </summary>
        public DeploymentActionPackage? ReleaseCreationPackage { get; set; }

        /// <summary>
        /// Snapshot of the channel ID, we can't use the channel ID itself because if the user changes the channel, it will break the aggregate
        /// reference. It shouldn't really affect anything because legacy releases can't be redeployed and modern releases (after Hydra) are immutable.
        /// If for some reason we need to change the channel ID, we can set this value to null.
        ///
        /// We convert this value to its _actual type_ (ChannelId) on demand by looking up the channel by ID. So, renaming a channel will correctly be
        /// reflected here (e.g. when building the package settings data for the deployment task summary page).
        /// </summary>
        public string? ChannelId { get; set; }
    }
}
