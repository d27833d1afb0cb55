namespace CalvaDor.MessageContracts.Features.ProjectGroups;

/// <summary>
/// The project group is gone.
/// </summary>
[MessageContract]
public class DeleteProjectGroupResponse
{
}
