using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds the id of a project as a string, compared without regard to case.
/// </summary>
public class ProjectId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ProjectId(string value) : base(value)
    {
    }
}

public static class ProjectIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectId? ToProjectId(this string? value) => value == null ? null : new ProjectId(value);
}
