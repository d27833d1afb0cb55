/*
 * Converts between the model's UpgradeStatus enum and the resource's string-valued UpgradeStatus
 * using the enum member name.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;


namespace Octopus.Core.Resources.Endpoints
{
    public static class UpgradeStatusResourceExtensionMethods
    {
        /// <summary>
        /// The resource value is the enum member's name as returned by ToString.
        /// </summary>
        public static UpgradeStatus ToUpgradeStatusResource(this Model.Machines.UpgradeStatus upgradeStatus)
        {
            return new UpgradeStatus(upgradeStatus.ToString());
        }

        public static Model.Machines.UpgradeStatus ToUpgradeStatus(this UpgradeStatus upgradeStatus)
        {
            // Parses the stored string back into the model enum through the ToEnum helper.
            return upgradeStatus.Value.ToEnum<Model.Machines.UpgradeStatus>();
        }
    }
}
