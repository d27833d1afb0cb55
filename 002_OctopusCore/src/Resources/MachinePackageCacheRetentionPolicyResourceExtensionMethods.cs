/*
 * Converts the package cache retention policy between model and resource. ToResource sends the
 * model's Default and FreeSpace strategies both to the resource's Default strategy with quantities
 * and units left null; only Quantities carries counts and units across. ToModel builds the model
 * through its factory methods, CreateDefaultPolicy or CreateQuantitiesPolicy, so model-side
 * construction rules apply there. Unknown strategies or units throw ArgumentOutOfRangeException.
 */
using Octopus.Core.Model.Policies;

namespace Octopus.Core.Resources
{
    public static class MachinePackageCacheRetentionPolicyResourceExtensionMethods
    {
        public static MachinePackageCacheRetentionPolicyResource ToResource(this MachinePackageCacheRetentionPolicy model) => model.Strategy switch
        {
            Model.Policies.MachinePackageCacheRetentionStrategy.Default => new MachinePackageCacheRetentionPolicyResource { Strategy = Resources.MachinePackageCacheRetentionStrategy.Default },
            Model.Policies.MachinePackageCacheRetentionStrategy.FreeSpace => new MachinePackageCacheRetentionPolicyResource { Strategy = Resources.MachinePackageCacheRetentionStrategy.Default },
            Model.Policies.MachinePackageCacheRetentionStrategy.Quantities => new MachinePackageCacheRetentionPolicyResource
            {
                Strategy = Resources.MachinePackageCacheRetentionStrategy.Quantities,
                QuantityOfPackagesToKeep = model.QuantityOfPackagesToKeep,
                PackageUnit = model.PackageUnit switch { Model.Policies.MachinePackageCacheRetentionUnit.Items => Resources.MachinePackageCacheRetentionUnit.Items, _ => throw new ArgumentOutOfRangeException(nameof(model), model, null) },
                QuantityOfVersionsToKeep = model.QuantityOfVersionsToKeep,
                VersionUnit = model.VersionUnit switch { Model.Policies.MachinePackageCacheRetentionUnit.Items => Resources.MachinePackageCacheRetentionUnit.Items, _ => throw new ArgumentOutOfRangeException(nameof(model), model, null) }
            },
            _ => throw new ArgumentOutOfRangeException(nameof(model), model, null)
        };

        /// <summary>
        /// The Default arm ignores any quantity or unit fields the resource carries.
        /// </summary>
        public static MachinePackageCacheRetentionPolicy ToModel(this MachinePackageCacheRetentionPolicyResource resource) => resource.Strategy switch
        {
            Resources.MachinePackageCacheRetentionStrategy.Default => MachinePackageCacheRetentionPolicy.CreateDefaultPolicy(),
            Resources.MachinePackageCacheRetentionStrategy.Quantities => MachinePackageCacheRetentionPolicy.CreateQuantitiesPolicy(
                resource.QuantityOfPackagesToKeep,
                resource.PackageUnit switch { Resources.MachinePackageCacheRetentionUnit.Items => Model.Policies.MachinePackageCacheRetentionUnit.Items,  _ => throw new ArgumentOutOfRangeException(nameof(resource), resource, null) },
                resource.QuantityOfVersionsToKeep,
                resource.VersionUnit switch { Resources.MachinePackageCacheRetentionUnit.Items => Model.Policies.MachinePackageCacheRetentionUnit.Items, _ => throw new ArgumentOutOfRangeException(nameof(resource), resource, null) }),
            _ => throw new ArgumentOutOfRangeException(nameof(resource), resource, null)
        };
    }
}
