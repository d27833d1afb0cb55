using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Teams;

/// <summary>
/// Carries the team that was asked for.
/// </summary>
[MessageContract]
public class GetTeamByIdResponse
{
    protected GetTeamByIdResponse()
    {
    }

    public GetTeamByIdResponse(TeamResource team)
    {
        Team = team;
    }

    [Required]
    public TeamResource Team { get; set; } = null!;
}
