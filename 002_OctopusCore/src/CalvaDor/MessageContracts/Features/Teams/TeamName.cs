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
