using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Teams;

/// <summary>
/// Carries the team as it was stored.
/// </summary>
[MessageContract]
public class CreateTeamResponse
{
    protected CreateTeamResponse()
    {
    }

    public CreateTeamResponse(TeamResource team)
    {
        Team = team;
    }

    [Required]
    public TeamResource Team { get; set; } = null!;
}
