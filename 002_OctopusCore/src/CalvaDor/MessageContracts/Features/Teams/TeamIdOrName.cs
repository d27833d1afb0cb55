using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Teams;

/// <summary>
/// Holds either the id or the name of a team as a string, compared without regard to case.
/// </summary>
public class TeamIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public TeamIdOrName(string value) : base(value)
    {
    }
}
