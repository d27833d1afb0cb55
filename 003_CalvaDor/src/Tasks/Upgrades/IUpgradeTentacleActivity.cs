/*
 * Declares a named activity that is given a machine endpoint and a stored package, and holds a
 * settable UpgradeResult.
 */
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Upgrades
{
    public interface IUpgradeTentacleActivity : IActivity
    {
        MachineEndpoint MachineToUpgrade { get; set; }
        StoredPackage Package { get; set; }
        UpgradeResult Result { get; set; }
        string Name { get; set; }
    }
}
