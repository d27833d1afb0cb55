/*
 * Describes how many cached packages and versions a machine keeps, as a strategy plus optional
 * quantities and units. Values are fixed at creation: the constructor is protected and every
 * property is init-only, so code outside the type and its subclasses gets instances from the
 * static factories. The Default and FreeSpace factories produce policies whose quantities and
 * units are all null, while the Quantities factories fill them from built-in numbers, explicit
 * arguments or a space-level default policy.
 */
using System;
using Octopus.Core.Model.Retention;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Policies
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class MachinePackageCacheRetentionPolicy : IDeepCloneable<MachinePackageCacheRetentionPolicy>, IEquatable<MachinePackageCacheRetentionPolicy>
    {
        /// <summary>
        /// Protected so that construction goes through the factories below, each of which sets
        /// Strategy explicitly.
        /// </summary>
        protected MachinePackageCacheRetentionPolicy() { }

        public MachinePackageCacheRetentionStrategy Strategy { get; init; }
        public int? QuantityOfPackagesToKeep { get; init; }
        public MachinePackageCacheRetentionUnit? PackageUnit { get; init; }
        public int? QuantityOfVersionsToKeep { get; init; }
        public MachinePackageCacheRetentionUnit? VersionUnit { get; init; }

        public static MachinePackageCacheRetentionPolicy CreateDefaultPolicy() =>
            CreateDefaultPolicyWithOverrides();

        /// <summary>
        /// Accepts override arguments but permits none: if any of the four is non-null an
        /// ArgumentException is thrown, so a successful call always stores null for every quantity
        /// and unit.
        /// </summary>
        public static MachinePackageCacheRetentionPolicy CreateDefaultPolicyWithOverrides(int? quantityOfPackages = null,
            MachinePackageCacheRetentionUnit? packageUnit = null,
            int? quantityOfVersions = null,
            MachinePackageCacheRetentionUnit? versionUnit = null)
        {
            if (quantityOfPackages is not null || quantityOfVersions is not null ||
                packageUnit is not null || versionUnit is not null)
            {
                throw new ArgumentException($"{MachinePackageCacheRetentionStrategy.Default} requires null parameters");
            }

            return new MachinePackageCacheRetentionPolicy
            {
                Strategy = MachinePackageCacheRetentionStrategy.Default,
                QuantityOfPackagesToKeep = quantityOfPackages,
                PackageUnit = packageUnit,
                QuantityOfVersionsToKeep = quantityOfVersions,
                VersionUnit = versionUnit
            };
        }

        /// <summary>
        /// Same rule as the Default factory: any non-null argument throws, so a FreeSpace policy
        /// always carries null quantities and units.
        /// </summary>
        public static MachinePackageCacheRetentionPolicy CreateFreeSpacePolicyWithOverrides(int? quantityOfPackages = null,
            MachinePackageCacheRetentionUnit? packageUnit = null,
            int? quantityOfVersions = null,
            MachinePackageCacheRetentionUnit? versionUnit = null)
        {
            if (quantityOfPackages is not null || quantityOfVersions is not null ||
                packageUnit is not null || versionUnit is not null)
            {
                throw new ArgumentException($"{MachinePackageCacheRetentionStrategy.FreeSpace} requires null parameters");
            }

            return new MachinePackageCacheRetentionPolicy
            {
                Strategy = MachinePackageCacheRetentionStrategy.FreeSpace,
                QuantityOfPackagesToKeep = quantityOfPackages,
                PackageUnit = packageUnit,
                QuantityOfVersionsToKeep = quantityOfVersions,
                VersionUnit = versionUnit
            };
        }

        /// <summary>
        /// Built-in Quantities policy: packages set to -1 and versions to 2, both counted in Items.
        /// </summary>
        public static MachinePackageCacheRetentionPolicy CreateQuantitiesPolicy() => new()
        {
            Strategy = MachinePackageCacheRetentionStrategy.Quantities,
            QuantityOfPackagesToKeep = -1,
            PackageUnit = MachinePackageCacheRetentionUnit.Items,
            QuantityOfVersionsToKeep = 2,
            VersionUnit = MachinePackageCacheRetentionUnit.Items
        };

        /// <summary>
        /// Units are non-nullable here, so a Quantities policy made by this overload always has
        /// both units set, while either quantity may still be null.
        /// </summary>
        public static MachinePackageCacheRetentionPolicy CreateQuantitiesPolicy(int? quantityOfPackages,
            MachinePackageCacheRetentionUnit packageUnit,
            int? quantityOfVersions,
            MachinePackageCacheRetentionUnit versionUnit) => new()
        {
            Strategy = MachinePackageCacheRetentionStrategy.Quantities,
            QuantityOfPackagesToKeep = quantityOfPackages,
            PackageUnit = packageUnit,
            QuantityOfVersionsToKeep = quantityOfVersions,
            VersionUnit = versionUnit
        };

        /// <summary>
        /// Copies the four quantity and unit values from the space-level default and sets Strategy
        /// to Quantities; the argument must be non-null because its members are read directly.
        /// </summary>
        public static MachinePackageCacheRetentionPolicy CreateQuantitiesPolicy(SpaceDefaultMachinePackageCacheRetentionPolicy defaultRetentionPolicy) => new()
        {
            Strategy = MachinePackageCacheRetentionStrategy.Quantities,
            QuantityOfPackagesToKeep = defaultRetentionPolicy.QuantityOfPackagesToKeep,
            PackageUnit = defaultRetentionPolicy.PackageUnit,
            QuantityOfVersionsToKeep = defaultRetentionPolicy.QuantityOfVersionsToKeep,
            VersionUnit = defaultRetentionPolicy.VersionUnit
        };
    }
}
