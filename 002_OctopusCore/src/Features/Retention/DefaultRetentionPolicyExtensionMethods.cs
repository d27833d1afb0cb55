/*
 * Turns stored space default retention policy models into API resources. ToResource picks a mapper
 * by the policy's runtime type. Each mapper copies the space id, id and name, then converts that
 * policy's strategy and unit values into the form the resource uses. The lifecycle tentacle and
 * release mappers are public because the modify handlers call them directly to build their
 * responses.
 */
using System;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Retention;

namespace Octopus.Core.Features.Retention
{
    public static class DefaultRetentionPolicyExtensionMethods
    {
        /// <summary>
        /// Four policy subtypes are handled. Any other subtype throws NotSupportedException naming
        /// its type, so the get and modify handlers that call this also fail for it.
        /// </summary>
        public static SpaceDefaultRetentionPolicyResource ToResource(this RetentionPolicyBase policy) =>
            policy switch
            {
                SpaceDefaultMachinePackageCacheRetentionPolicy machinePackageCache => machinePackageCache.ToMachinePackageCacheRetentionPolicyResource(),
                SpaceDefaultLifecycleTentacleRetentionPolicy tentacle => tentacle.ToLifecycleTentacleRetentionResource(),
                SpaceDefaultLifecycleReleaseRetentionPolicy release => release.ToReleaseRetentionResource(),
                SpaceDefaultRunbookRetentionPolicy runbook => runbook.ToRunbookRetentionPolicyResource(),
                _ => throw new NotSupportedException($"The retention policy type '{policy.GetType().Name}' is not supported.")
            };

        /// <summary>
        /// The strategy becomes its ToString text. Each unit is wrapped only when set, so a null
        /// unit stays null in the resource rather than becoming an empty unit.
        /// </summary>
        private static SpaceDefaultMachinePackageCacheRetentionPolicyResource ToMachinePackageCacheRetentionPolicyResource(this SpaceDefaultMachinePackageCacheRetentionPolicy policy) =>
            new(policy.SpaceId, policy.Id, policy.Name, policy.Strategy.ToString())
            {
                QuantityOfVersionsToKeep = policy.QuantityOfVersionsToKeep,
                VersionUnit = policy.VersionUnit == null ? null : new DefaultMachinePackageCacheRetentionUnit(policy.VersionUnit?.ToString() ?? string.Empty),
                QuantityOfPackagesToKeep = policy.QuantityOfPackagesToKeep,
                PackageUnit = policy.PackageUnit == null ? null : new DefaultMachinePackageCacheRetentionUnit(policy.PackageUnit?.ToString() ?? string.Empty)
            };
        
        /// <summary>
        /// The strategy and unit go through the lifecycle mapping helpers, and a null RetentionUnit
        /// passes through as null.
        /// </summary>
        public static SpaceDefaultLifecycleTentacleRetentionPolicyResource ToLifecycleTentacleRetentionResource(this SpaceDefaultLifecycleTentacleRetentionPolicy policy) =>
            new(policy.SpaceId, policy.Id, policy.Name,
                policy.Strategy.ToRetentionPeriodStrategy(),
                policy.QuantityToKeep,
                policy.RetentionUnit?.ToTentacleRetentionUnit());

        public static SpaceDefaultLifecycleReleaseRetentionPolicyResource ToReleaseRetentionResource(this SpaceDefaultLifecycleReleaseRetentionPolicy policy) =>
            new(policy.SpaceId, policy.Id, policy.Name,
                policy.Strategy.ToRetentionPeriodStrategy(),
                policy.QuantityToKeep,
                policy.RetentionUnit?.ToReleaseRetentionUnit());

        /// <summary>
        /// The strategy's Value and the unit's ToString text are used, so a null RetentionUnit
        /// gives a null Unit.
        /// </summary>
        private static SpaceDefaultRunbookRetentionPolicyResource ToRunbookRetentionPolicyResource(this SpaceDefaultRunbookRetentionPolicy policy) =>
            new(policy.SpaceId, policy.Id, policy.Name, policy.Strategy.Value)
            {
                QuantityToKeep = policy.QuantityToKeep,
                Unit = policy.RetentionUnit?.ToString()
            };
    }
}
