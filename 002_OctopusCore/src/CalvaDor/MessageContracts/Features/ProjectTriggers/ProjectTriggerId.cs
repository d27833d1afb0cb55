using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ProjectTriggers;

/// <summary>
/// Holds the id of a project trigger as a string, compared without regard to case.
/// </summary>
public class ProjectTriggerId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ProjectTriggerId(string value) : base(value)
    {
    }
}

public static class ProjectTriggerIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectTriggerId? ToProjectTriggerId(this string? value) => value == null ? null : new ProjectTriggerId(value);
}
