/*
 * Translates between RetentionPeriodStrategy and the separate release and tentacle policy-type
 * enums, with one method per direction per enum. Count, Default and Forever map to their
 * same-named counterparts, so a round trip returns the starting value for those three. Any other
 * value throws NotSupportedException.
 */
using System;
using Octopus.Core.Model.Lifecycles.Retention;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    public static class RetentionPeriodStrategyExtensionMethods
    {
        public static RetentionPeriodStrategy ToRetentionPeriodStrategy(this TentacleRetentionPolicyType policyType)
        {
            // Enum arguments can hold undefined numeric values, and the discard arm catches them.
            // Its message names the enum type, not the offending value.
            return policyType switch
            {
                TentacleRetentionPolicyType.Count => RetentionPeriodStrategy.Count,
                TentacleRetentionPolicyType.Default => RetentionPeriodStrategy.Default,
                TentacleRetentionPolicyType.Forever => RetentionPeriodStrategy.Forever,
                _ => throw new NotSupportedException($"The type {typeof(TentacleRetentionPolicyType)} is not supported.")
            };
        }
        
        public static TentacleRetentionPolicyType ToTentacleRetentionPolicyType(this RetentionPeriodStrategy strategy)
        {
            // The strategy is tested with == one case at a time. A value matching none of the
            // three reaches the throw below.
            if (strategy == RetentionPeriodStrategy.Forever) return TentacleRetentionPolicyType.Forever;
            if (strategy == RetentionPeriodStrategy.Count) return TentacleRetentionPolicyType.Count;
            if (strategy == RetentionPeriodStrategy.Default) return TentacleRetentionPolicyType.Default;
            
            throw new NotSupportedException($"The type {typeof(TentacleRetentionPolicyType)} is not supported.");
        }

        public static RetentionPeriodStrategy ToRetentionPeriodStrategy(this ReleaseRetentionPolicyType policyType)
        {
            return policyType switch
            {
                ReleaseRetentionPolicyType.Count => RetentionPeriodStrategy.Count,
                ReleaseRetentionPolicyType.Default => RetentionPeriodStrategy.Default,
                ReleaseRetentionPolicyType.Forever => RetentionPeriodStrategy.Forever,
                _ => throw new NotSupportedException($"The type {typeof(ReleaseRetentionPolicyType)} is not supported.")
            };
        }
        
        /// <summary>
        /// Mirrors the tentacle conversion for release policy types. Example: Forever becomes
        /// ReleaseRetentionPolicyType.Forever.
        /// </summary>
        public static ReleaseRetentionPolicyType ToReleaseRetentionPolicyType(this RetentionPeriodStrategy strategy)
        {
            if (strategy == RetentionPeriodStrategy.Forever) return ReleaseRetentionPolicyType.Forever;
            if (strategy == RetentionPeriodStrategy.Count) return ReleaseRetentionPolicyType.Count;
            if (strategy == RetentionPeriodStrategy.Default) return ReleaseRetentionPolicyType.Default;
            
            throw new NotSupportedException($"The type {typeof(ReleaseRetentionPolicyType)} is not supported.");
        }
    }
}
