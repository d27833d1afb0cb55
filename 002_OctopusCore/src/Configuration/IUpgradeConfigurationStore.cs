/*
 * Gets and updates the upgrade configuration as a whole.
 */
using Octopus.Core.Model.Configuration.Upgrade;

namespace Octopus.Core.Configuration
{
    public interface IUpgradeConfigurationStore
    {
        UpgradeConfiguration Get();
        void Update(UpgradeConfiguration upgradeConfiguration);
    }
}
