using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Teams;

/// <summary>
/// Holds the id of a team as a string, compared without regard to case.
/// </summary>
public class TeamId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TeamId(string value) : base(value)
    {
    }
}

public static class TeamIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TeamId? ToTeamId(this string? value) => value == null ? null : new TeamId(value);
}
