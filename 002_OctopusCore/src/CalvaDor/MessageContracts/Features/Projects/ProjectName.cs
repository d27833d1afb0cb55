using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds a project name as a string, compared without regard to case.
/// </summary>
public class ProjectName : CaseInsensitiveStringTinyType
{
    public ProjectName(string value) : base(value)
    {
    }
}

public static class ProjectNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectName? ToProjectName(this string? value) => value == null ? null : new ProjectName(value);
}
