/*
 * Reads and writes the upgrade configuration, either on its own or inside a transaction the caller
 * supplies. The transactional update takes an Octopus relational transaction, while the
 * transactional read takes the base relational transaction.
 */
using Nevermore;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Configuration.UpgradeCheck
{
    public interface IUpgradeConfigurationStore
    {
        UpgradeConfiguration Get();
        void Update(UpgradeConfiguration upgradeConfiguration);
        void Update(IOctopusRelationalTransaction transaction, UpgradeConfiguration upgradeConfiguration);
        UpgradeConfiguration Get(IRelationalTransaction transaction);
    }
}
