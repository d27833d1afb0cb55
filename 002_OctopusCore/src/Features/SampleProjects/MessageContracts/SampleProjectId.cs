/*
 * A case-insensitive string identifier type for sample projects, plus a conversion from a plain
 * string.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.SampleProjects.MessageContracts;

public class SampleProjectId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SampleProjectId([NotNull] string value) : base(value)
    {
    }
}

public static class SampleProjectIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static SampleProjectId? ToSampleProjectId(this string? value)
    {
        // Null, empty and whitespace-only strings all give null, so "" and "  " never become an
        // identifier.
        return string.IsNullOrWhiteSpace(value) ? null : new SampleProjectId(value);
    }
}
