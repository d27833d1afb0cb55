using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of an artifact of a server task as a string, compared without regard to case.
/// </summary>
public class ArtifactId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ArtifactId(string value) : base(value)
    {
    }
}

public static class ArtifactIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static ArtifactId? ToArtifactId(this string? value) => value == null ? null : new ArtifactId(value);
}
