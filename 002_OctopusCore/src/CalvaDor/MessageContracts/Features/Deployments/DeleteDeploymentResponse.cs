namespace CalvaDor.MessageContracts.Features.Deployments;

/// <summary>
/// Confirms the deployment was deleted; it carries nothing.
/// </summary>
[MessageContract]
public class DeleteDeploymentResponse
{
    public DeleteDeploymentResponse()
    {
    }
}
