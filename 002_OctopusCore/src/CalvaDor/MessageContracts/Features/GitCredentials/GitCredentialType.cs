namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// How a Git repository is reached: anonymously, with a username and password, an SSH key or a
/// token, with a credential from the library, or through a GitHub connection.
/// </summary>
public enum GitCredentialType
{
    Unknown,
    Anonymous,
    UsernamePassword,
    SSH,
    AuthenticationToken,
    PlainText,
    Library,
    GitHubConnection
}
