/*
 * Describes one named entity's trend: its direction, an optional ratio, the previous and current
 * values, and the series of data points behind them. All values are set once via the primary
 * constructor and exposed read-only.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Bff.MessageContracts
{
    public class InsightsSparklineResource<TId, TName, TValue>(
        TId id,
        TName name,
        InsightsTrendDirection direction,
        double? ratio,
        TValue previous,
        TValue current,
        IReadOnlyList<TValue> dataPoints
    )
    {
        [Required] public TId Id { get; } = id;
        [Required] public TName Name { get; } = name;
        [Required] public InsightsTrendDirection Direction { get; } = direction;

        /// <summary>
        /// Nullable, so an entity can report a direction without a ratio.
        /// </summary>
        [Optional] public double? Ratio { get; } = ratio;
        [Optional] public TValue Previous { get; } = previous;
        [Optional] public TValue Current { get; } = current;

        /// <summary>
        /// Required, unlike Previous and Current, so a sparkline always carries its list of points
        /// even when the two summary values are absent.
        /// </summary>
        [Required] public IReadOnlyList<TValue> DataPoints { get; } = dataPoints;
    }
}
