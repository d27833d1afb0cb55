namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// How an execution authenticates to a Git repository.
/// </summary>
public enum ExecutionGitCredentialType
{
    Unknown,
    Anonymous,
    UsernamePassword,
    AuthenticationToken,
    SSH,
    Reference,
    GitHubApp
}
