namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// How a project reaches its Git repository; the "Type" that picks a credential's concrete class.
/// </summary>
public enum GitRepositoryAccessCredentialType
{
    Anonymous,
    UsernamePassword,
    Reference,
    GitHubApp,
    GitHubAppConnection,
    ReferenceCredential,
    GitCredentials,
    Secure,
    PlatformHubReference
}
