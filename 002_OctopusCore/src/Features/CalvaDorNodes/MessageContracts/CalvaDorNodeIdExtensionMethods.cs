/*
 * Extension that wraps a string in a CalvaDorNodeId, or returns null when the string is null,
 * empty or only whitespace.
 */
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

public static class CalvaDorNodeIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static CalvaDorNodeId? ToCalvaDorNodeId(this string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return new CalvaDorNodeId(value);
        }

        return null;
    }
}
