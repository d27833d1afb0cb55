/*
 * Init-only resource describing machine package cache retention: a strategy plus optional
 * quantity-and-unit pairs for packages and for versions.
 */
namespace Octopus.Core.Resources
{
    public class MachinePackageCacheRetentionPolicyResource
    {
        public MachinePackageCacheRetentionStrategy Strategy { get; init; }

        public int? QuantityOfPackagesToKeep { get; init; }

        public MachinePackageCacheRetentionUnit? PackageUnit { get; init; }

        public int? QuantityOfVersionsToKeep { get; init; }

        public MachinePackageCacheRetentionUnit? VersionUnit { get; init; }
    }
}
