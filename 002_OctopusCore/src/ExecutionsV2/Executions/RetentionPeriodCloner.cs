/*
 * Deep-copies a RetentionPeriod by building a new one from its strategy, quantity to keep and
 * unit.
 */
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;

namespace Octopus.Core.ExecutionsV2.Executions;

public class RetentionPeriodCloner : IDeepCloner<RetentionPeriod>
{
    public static RetentionPeriod DeepClone(RetentionPeriod input)
    {
        return new RetentionPeriod(input.Strategy, input.QuantityToKeep, input.Unit);
    }
}
