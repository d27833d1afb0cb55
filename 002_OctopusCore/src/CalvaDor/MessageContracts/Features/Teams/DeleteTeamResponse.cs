namespace CalvaDor.MessageContracts.Features.Teams;

/// <summary>
/// Carries nothing: the team is gone.
/// </summary>
[MessageContract]
public class DeleteTeamResponse
{
}
