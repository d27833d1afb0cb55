using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Teams;

/// <summary>
/// Asks for one team by its id.
/// </summary>
[MessageContract]
public class GetTeamByIdRequest : IRequest<GetTeamByIdRequest, GetTeamByIdResponse>
{
    protected GetTeamByIdRequest()
    {
    }

    public GetTeamByIdRequest(string id)
    {
        Id = id;
    }

    [Required]
    public string Id { get; set; } = null!;
}
