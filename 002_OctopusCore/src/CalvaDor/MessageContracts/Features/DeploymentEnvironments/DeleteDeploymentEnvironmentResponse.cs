namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Carries nothing: the environment is gone once the command returns.
/// </summary>
[MessageContract]
public class DeleteDeploymentEnvironmentResponse
{
}
