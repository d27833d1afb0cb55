/*
 * Holds a single trend summary with a direction, an optional ratio, and the previous and current
 * values. It is used where no per-entity sparkline series is needed.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Bff.MessageContracts
{
    public class InsightsTrendResource<TValue>(
        InsightsTrendDirection direction,
        double? ratio,
        TValue previous,
        TValue current
    )
    {
        [Required] public InsightsTrendDirection Direction { get; } = direction;

        [Optional] public double? Ratio { get; } = ratio;
        [Optional] public TValue Previous { get; } = previous;
        [Optional] public TValue Current { get; } = current;

        /// <summary>
        /// Direction None with null ratio. Previous and Current are type defaults, so 0 for int and
        /// null for reference types.
        /// </summary>
        public static InsightsTrendResource<TValue> Empty()
            => new(InsightsTrendDirection.None, default(double?), default!, default!);
    }
}
