/*
 * Converts the retention policy unit to and from the contract RetentionUnit, and from the policy
 * unit to the lifecycle-specific release and tentacle unit enums. Each conversion supports only
 * Days and Items and maps each to the same-named member.
 */
using System;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Lifecycles;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    public static class RetentionUnitExtensionMethods
    {
        public static RetentionUnit ToRetentionUnit(this RetentionPolicyUnit retentionUnit)
        {
            // A value other than Days or Items, such as an undefined cast integer, throws
            // ArgumentOutOfRangeException carrying the parameter name and the actual value.
            return retentionUnit switch
            {
                RetentionPolicyUnit.Days => RetentionUnit.Days,
                RetentionPolicyUnit.Items => RetentionUnit.Items,
                _ => throw new ArgumentOutOfRangeException(nameof(retentionUnit), retentionUnit, null)
            };
        }

        /// <summary>
        /// Inverse of ToRetentionUnit. ToReleaseRetentionPolicy and ToTentacleRetentionPolicy use
        /// it when building count-based policies from a RetentionPeriod.
        /// </summary>
        public static RetentionPolicyUnit ToRetentionPolicyUnit(this RetentionUnit retentionUnit)
        {
            return retentionUnit switch
            {
                RetentionUnit.Days => RetentionPolicyUnit.Days,
                RetentionUnit.Items => RetentionPolicyUnit.Items,
                _ => throw new ArgumentOutOfRangeException(nameof(retentionUnit), retentionUnit, null)
            };
        }

        /// <summary>
        /// These two conversions go only outward from RetentionPolicyUnit. Example: Items becomes
        /// LifecycleReleaseRetentionUnit.Items.
        /// </summary>
        public static LifecycleReleaseRetentionUnit ToReleaseRetentionUnit(this RetentionPolicyUnit retentionUnit)
        {
            return retentionUnit switch
            {
                RetentionPolicyUnit.Days => LifecycleReleaseRetentionUnit.Days,
                RetentionPolicyUnit.Items => LifecycleReleaseRetentionUnit.Items,
                _ => throw new ArgumentOutOfRangeException(nameof(retentionUnit), retentionUnit, null)
            };
        }

        public static LifecycleTentacleRetentionUnit ToTentacleRetentionUnit(this RetentionPolicyUnit retentionUnit)
        {
            return retentionUnit switch
            {
                RetentionPolicyUnit.Days => LifecycleTentacleRetentionUnit.Days,
                RetentionPolicyUnit.Items => LifecycleTentacleRetentionUnit.Items,
                _ => throw new ArgumentOutOfRangeException(nameof(retentionUnit), retentionUnit, null)
            };
        }
    }
}
