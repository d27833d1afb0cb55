using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.Contracts;

public static class ProjectIntentsIdExtensionMethods
{
    /// <summary>
    /// Converts the string to a ProjectIntentsId, or null if the string is null.
    /// </summary>
    /// <param name="value">The input, which can be null or empty.</param>
    /// <returns>The resulting tiny type.</returns>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectIntentsId? ToProjectIntentsId(this string? value)
    {
        return value == null ? null : new ProjectIntentsId(value);
    }
}
