/*
 * Space-wide default rule for trimming the package cache on machines. It uses either a FreeSpace
 * strategy with no quantities, or a Quantities strategy with counts of versions and packages plus
 * their units. Each Change method validates its value first, and the package count is checked
 * against the stored versions count, so versions must be set before packages. ToFreeSpaceStrategy
 * clears every quantity and unit, while the public ToQuantitiesStrategy sets both count-and-unit
 * pairs in one call.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Policies;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Retention;

public class SpaceDefaultMachinePackageCacheRetentionPolicy : RetentionPolicyBase
{
    public SpaceDefaultMachinePackageCacheRetentionPolicy(
        SpaceId spaceId,
        string id,
        string name,
        MachinePackageCacheRetentionStrategy strategy,
        int? quantityOfVersionsToKeep,
        MachinePackageCacheRetentionUnit? versionUnit,
        int? quantityOfPackagesToKeep,
        MachinePackageCacheRetentionUnit? packageUnit)
        : base(spaceId, id, name)
    {
        // Versions are set before packages because ValidatePackagesToKeep reads
        // QuantityOfVersionsToKeep. Passing a package count with no versions count throws.
        ChangeStrategy(strategy);
        ChangeVersionsToKeep(quantityOfVersionsToKeep);
        ChangeVersionUnit(versionUnit);
        ToQuantitiesStrategy(quantityOfPackagesToKeep);
        ChangePackageUnit(packageUnit);
    }

    /// <summary>
    /// Sets only the strategy and leaves all quantities and units null.
    /// </summary>
    public SpaceDefaultMachinePackageCacheRetentionPolicy(SpaceId spaceId, string id, string name, MachinePackageCacheRetentionStrategy strategy) : base(spaceId, id, name)
    {
        ChangeStrategy(strategy);
    }

    public override RetentionType RetentionType { get; protected set; } = RetentionType.MachinePackageCache;
    public MachinePackageCacheRetentionStrategy Strategy { get; private set; }

    public int? QuantityOfPackagesToKeep { get; private set; }

    public MachinePackageCacheRetentionUnit? PackageUnit { get; private set; }

    public int? QuantityOfVersionsToKeep { get; private set; }

    public MachinePackageCacheRetentionUnit? VersionUnit { get; private set; }

    public void ToFreeSpaceStrategy()
    {
        ChangeStrategy(MachinePackageCacheRetentionStrategy.FreeSpace);
        ChangeVersionsToKeep(null);
        ChangeVersionUnit(null);
        ToQuantitiesStrategy(null);
        ChangePackageUnit(null);
    }

    public void ToQuantitiesStrategy(int? versionsToKeep, MachinePackageCacheRetentionUnit? versionUnit, int? packagesToKeep, MachinePackageCacheRetentionUnit? packageUnit)
    {
        ChangeStrategy(MachinePackageCacheRetentionStrategy.Quantities);

        if (versionsToKeep != null)
        {
            ChangeVersionsToKeep(versionsToKeep);
            // A null unit becomes the enum's default value, which then has to pass ValidateUnit.
            ChangeVersionUnit(versionUnit.GetValueOrDefault());
        }
        else
        {
            ChangeVersionsToKeep(null);
            ChangeVersionUnit(null);
        }

        if (packagesToKeep != null)
        {
            ToQuantitiesStrategy(packagesToKeep);
            ChangePackageUnit(packageUnit.GetValueOrDefault());
        }
        else
        {
            // A null package count becomes -1 with unit Items. Because -1 is not null,
            // ValidatePackagesToKeep throws when versionsToKeep was null, so this method needs a
            // versions count. Example: (5, Items, null, null) stores 5 versions in Items, -1
            // packages and package unit Items.
            ToQuantitiesStrategy(-1);
            ChangePackageUnit(MachinePackageCacheRetentionUnit.Items);
        }
    }

    void ChangeStrategy(MachinePackageCacheRetentionStrategy strategy)
    {
        ValidateStrategy(strategy);
        Strategy = strategy;
    }

    static void ValidateStrategy(MachinePackageCacheRetentionStrategy strategy)
    {
        Ensure.IsOneOf(strategy, new[] { MachinePackageCacheRetentionStrategy.FreeSpace, MachinePackageCacheRetentionStrategy.Quantities }, nameof(strategy));
    }

    void ChangeVersionsToKeep(int? versionsToKeep)
    {
        ValidateVersionsToKeep(versionsToKeep);
        QuantityOfVersionsToKeep = versionsToKeep;
    }

    static void ValidateVersionsToKeep(int? versionsToKeep)
    {
        // A null count passes because the lifted comparison null <= 0 is false. Only zero or
        // negative counts are rejected.
        if (versionsToKeep <= 0)
            throw new DomainException("Please provide a valid number of versions to keep.");
    }

    void ChangeVersionUnit(MachinePackageCacheRetentionUnit? versionUnit)
    {
        ValidateUnit(versionUnit);
        VersionUnit = versionUnit;
    }

    /// <summary>
    /// This private overload validates and stores only QuantityOfPackagesToKeep, and leaves
    /// Strategy unchanged.
    /// </summary>
    void ToQuantitiesStrategy(int? packagesToKeep)
    {
        ValidatePackagesToKeep(packagesToKeep);
        QuantityOfPackagesToKeep = packagesToKeep;
    }

    void ValidatePackagesToKeep(int? packagesToKeep)
    {
        if (QuantityOfVersionsToKeep is null && packagesToKeep is not null)
            throw new DomainException("To set the number of packages to keep, please provide a valid number of versions to keep.");

        // Accepted values are null, -1 and any positive number. For example, 0 and -2 both throw.
        if (packagesToKeep < -1 || packagesToKeep == 0)
            throw new DomainException("Please provide a valid number of packages to keep.");
    }

    void ChangePackageUnit(MachinePackageCacheRetentionUnit? packageUnit)
    {
        ValidateUnit(packageUnit);
        PackageUnit = packageUnit;
    }

    void ValidateUnit(MachinePackageCacheRetentionUnit? unit)
    {
        // Null is always accepted, and any other unit must be Items.
        if (unit == null)
            return;

        Ensure.IsOneOf(unit, new MachinePackageCacheRetentionUnit?[] { MachinePackageCacheRetentionUnit.Items }, nameof(PackageUnit));
    }
}
