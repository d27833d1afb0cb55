namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The credentials a project uses for its repository; the Type names the concrete class.
/// </summary>
public abstract class GitCredentialUsageResource
{
    public abstract GitRepositoryAccessCredentialType Type { get; }
}

/// <summary>
/// The repository is read without credentials.
/// </summary>
public class AnonymousGitCredentialUsageResource : GitCredentialUsageResource
{
    public override GitRepositoryAccessCredentialType Type => GitRepositoryAccessCredentialType.Anonymous;
}

/// <summary>
/// A username and a password kept on the project itself.
/// </summary>
public class UsernamePasswordGitCredentialUsageResource : GitCredentialUsageResource
{
    public override GitRepositoryAccessCredentialType Type => GitRepositoryAccessCredentialType.UsernamePassword;

    public string Username { get; set; } = default!;

    public SensitiveValue Password { get; set; } = default!;
}

/// <summary>
/// A Git credential of the library, named by its id.
/// </summary>
public class ReferenceGitCredentialUsageResource : GitCredentialUsageResource
{
    public override GitRepositoryAccessCredentialType Type => GitRepositoryAccessCredentialType.Reference;

    public string Id { get; set; } = default!;
}

/// <summary>
/// A Git credential of the platform hub, named by its id.
/// </summary>
public class ReferencePlatformHubGitCredentialUsageResource : GitCredentialUsageResource
{
    public override GitRepositoryAccessCredentialType Type => GitRepositoryAccessCredentialType.Reference;

    public string Id { get; set; } = default!;
}

/// <summary>
/// A GitHub app connection, named by its id.
/// </summary>
public class GitHubGitCredentialUsageResource : GitCredentialUsageResource
{
    public override GitRepositoryAccessCredentialType Type => GitRepositoryAccessCredentialType.GitHubApp;

    public string Id { get; set; } = default!;
}
