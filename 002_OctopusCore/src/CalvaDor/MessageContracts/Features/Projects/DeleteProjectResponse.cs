namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Empty: the project was deleted.
/// </summary>
[MessageContract]
public class DeleteProjectResponse
{
}
