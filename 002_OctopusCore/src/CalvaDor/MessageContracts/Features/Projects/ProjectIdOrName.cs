using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds either the id or the name of a project as a string, compared without regard to case.
/// </summary>
public class ProjectIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public ProjectIdOrName(string value) : base(value)
    {
    }
}

public static class ProjectIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectIdOrName? ToProjectIdOrName(this string? value) => value == null ? null : new ProjectIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectIdOrName? ToProjectIdOrName(this ProjectId? value) => value == null ? null : new ProjectIdOrName(value.Value);
}
