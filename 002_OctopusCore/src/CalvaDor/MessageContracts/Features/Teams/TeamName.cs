using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Teams;

/// <summary>
/// Holds a team name as a string, compared without regard to case.
/// </summary>
public class TeamName : CaseInsensitiveStringTinyType
{
    public TeamName(string value) : base(value)
    {
    }
}

public static class TeamNameExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TeamName? ToTeamName(this string? value) => value == null ? null : new TeamName(value);
}
