/*
 * Converts retention policies between the domain model and the RetentionPeriod contract in both
 * directions, for release and tentacle policies. Domain to contract picks the policy subclass by
 * type pattern, and contract to domain branches on the period's Strategy. Count-based policies
 * carry QuantityToKeep and a unit converted by the unit extensions, while default and forever
 * policies carry neither. Anything unrecognised throws InvalidOperationException.
 */
using System;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    public static class RetentionPeriodExtensionMethods
    {
        public static RetentionPeriod? ToRetentionPeriodResource(this ReleaseRetentionPolicy source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({typeof(RetentionPeriodExtensionMethods)}) #FixOurNullability.");
                return null;
            }

            // Example: a CountBasedReleaseRetentionPolicy keeping 3 in Days becomes new
            // RetentionPeriod(3, RetentionUnit.Days). A policy of any other subclass reaches the
            // discard arm and throws.
            return source switch
            {
                DefaultReleaseRetentionPolicy => RetentionPeriod.Default(),
                ForeverReleaseRetentionPolicy => RetentionPeriod.Forever(),
                CountBasedReleaseRetentionPolicy countPolicy => new RetentionPeriod(countPolicy.QuantityToKeep, countPolicy.Unit.ToRetentionUnit()),
                _ => throw new InvalidOperationException("Could not convert retention policy type to retention period.")
            };
        }

        public static RetentionPeriod? ToRetentionPeriodResource(this TentacleRetentionPolicy source)
        {
            // This method has no null guard: a null source matches no type pattern, falls to the
            // discard arm and throws InvalidOperationException rather than returning null.
            return source switch
            {
                DefaultTentacleRetentionPolicy => RetentionPeriod.Default(),
                ForeverTentacleRetentionPolicy => RetentionPeriod.Forever(),
                CountBasedTentacleRetentionPolicy countPolicy => new RetentionPeriod(countPolicy.QuantityToKeep, countPolicy.Unit.ToRetentionUnit()),
                _ => throw new InvalidOperationException("Could not convert retention policy type to retention period.")
            };
        }
        
        public static ReleaseRetentionPolicy ToReleaseRetentionPolicy(this RetentionPeriod period)
        {
            // Strategy is compared with Equals in the order Count, Default, Forever. Example: a
            // period with strategy Count, quantity 5 and unit Items becomes a count-based policy
            // keeping 5 Items.
            if (period.Strategy.Equals(RetentionPeriodStrategy.Count))
            {
                return new CountBasedReleaseRetentionPolicy(period.QuantityToKeep, period.Unit.ToRetentionPolicyUnit());
            }
            if (period.Strategy.Equals(RetentionPeriodStrategy.Default))
            {
                return ReleaseRetentionPolicy.Default();
            }
            if (period.Strategy.Equals(RetentionPeriodStrategy.Forever))
            {
                return ReleaseRetentionPolicy.KeepForever();
            }

            throw new InvalidOperationException($"Could not convert retention period with strategy {period.Strategy}.");
        }
        
        public static TentacleRetentionPolicy ToTentacleRetentionPolicy(this RetentionPeriod period)
        {
            if (period.Strategy.Equals(RetentionPeriodStrategy.Count))
            {
                return new CountBasedTentacleRetentionPolicy(period.QuantityToKeep, period.Unit.ToRetentionPolicyUnit());
            }
            if (period.Strategy.Equals(RetentionPeriodStrategy.Default))
            {
                // Unlike the release direction, which uses static factory methods, the tentacle
                // default and forever policies are created as new instances.
                return new DefaultTentacleRetentionPolicy();
            }
            if (period.Strategy.Equals(RetentionPeriodStrategy.Forever))
            {
                return new ForeverTentacleRetentionPolicy();
            }
            
            throw new InvalidOperationException($"Could not convert retention period with strategy {period.Strategy}.");
        }
    }
}
