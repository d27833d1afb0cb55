/*
 * Pairs two read-only sparkline lists, Up and Down, which share the same id, name and value types.
 * Both are set once through the primary constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Bff.MessageContracts
{
    public class InsightsSparklinePairResource<TId, TName, TValue>(
        IReadOnlyList<InsightsSparklineResource<TId, TName, TValue>> up,
        IReadOnlyList<InsightsSparklineResource<TId, TName, TValue>> down
    )
    {
        [Required] public IReadOnlyList<InsightsSparklineResource<TId, TName, TValue>> Up { get; } = up;
        [Required] public IReadOnlyList<InsightsSparklineResource<TId, TName, TValue>> Down { get; } = down;
    }
}
