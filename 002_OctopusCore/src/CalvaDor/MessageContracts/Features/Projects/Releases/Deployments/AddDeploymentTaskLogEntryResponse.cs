namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Empty: the entry was written.
/// </summary>
[MessageContract]
public class AddDeploymentTaskLogEntryResponse
{
}
