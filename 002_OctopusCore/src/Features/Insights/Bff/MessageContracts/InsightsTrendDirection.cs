/*
 * Four trend directions; None is first and is therefore the default value.
 */
#nullable enable
namespace Octopus.Core.Features.Insights.Bff.MessageContracts
{
    public enum InsightsTrendDirection { None, Down, Steady, Up }
}
