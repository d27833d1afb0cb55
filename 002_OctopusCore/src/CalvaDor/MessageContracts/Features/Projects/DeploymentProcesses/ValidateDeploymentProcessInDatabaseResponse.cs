namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Empty: the deployment process passed validation.
/// </summary>
[MessageContract]
public class ValidateDeploymentProcessInDatabaseResponse
{
}
