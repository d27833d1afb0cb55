/*
 * Defines the abstract record for how a Git repository is accessed, plus its GitHub App connection
 * variant and the JSON converter for the hierarchy. Each subclass reports a fixed Type value, and
 * the converter uses the "Type" property to choose the class when reading JSON. The GitHub App
 * variant only refers to a connection by id and stores no secret of its own. DeepClone on both
 * records shown returns the same instance, since neither can be changed after construction.
 */
#nullable enable
using CalvaDor.Extensibility.JsonConverters;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.GitCredentials;

public record GitHubAppConnectionGitRepositoryAccessCredential : GitRepositoryAccessCredential, IDeepCloneable<GitHubAppConnectionGitRepositoryAccessCredential>
{
    GitHubAppConnectionId gitHubAppConnectionId;
    /// <summary>
    /// The type is fixed in a field and only exposed through the Type override, so it cannot be set
    /// from outside.
    /// </summary>
    readonly GitRepositoryAccessCredentialType type = GitRepositoryAccessCredentialType.GitHubAppConnection;
    public GitHubAppConnectionGitRepositoryAccessCredential(GitHubAppConnectionId gitHubAppConnectionId)
    {
        // A null connection id fails at construction, so every instance refers to a connection.
        GitHubAppConnectionId = gitHubAppConnectionId ?? throw new ArgumentNullException(nameof(gitHubAppConnectionId));
    }
    public override GitRepositoryAccessCredentialType Type => type;
    public GitHubAppConnectionId GitHubAppConnectionId
    {
        get => gitHubAppConnectionId;
        private set => gitHubAppConnectionId = value;
    }
    public override GitHubAppConnectionGitRepositoryAccessCredential DeepClone()
    {
        // Returning this works because the id has only a private setter and is set once, in the
        // constructor.
        return this;
    }
}

/// <summary>
/// Every access credential must report its Type, which must match an entry in the JSON converter
/// mappings.
/// </summary>
public abstract record GitRepositoryAccessCredential : IDeepCloneable<GitRepositoryAccessCredential>
{
    public abstract GitRepositoryAccessCredentialType Type { get; }
    public abstract GitRepositoryAccessCredential DeepClone();
}

public class GitRepositoryAccessCredentialJsonConverter : InheritedClassConverter<GitRepositoryAccessCredential, GitRepositoryAccessCredentialType>
{
    static readonly IDictionary<GitRepositoryAccessCredentialType, Type> GitCredentialTypeMappings = new Dictionary<GitRepositoryAccessCredentialType, Type>
    {
        { GitRepositoryAccessCredentialType.Anonymous, typeof(AnonymousGitRepositoryAccessCredential) },
        { GitRepositoryAccessCredentialType.UsernamePassword, typeof(UsernamePasswordGitRepositoryAccessCredential) },
        { GitRepositoryAccessCredentialType.Reference, typeof(ReferenceGitRepositoryAccessCredential) },
        { GitRepositoryAccessCredentialType.ReferenceCredential, typeof(ReferenceGitRepositoryAccessCredential) },
        { GitRepositoryAccessCredentialType.PlatformHubReference, typeof(PlatformHub.PlatformHubReferenceGitRepositoryAccessCredential) },
        { GitRepositoryAccessCredentialType.GitHubAppConnection, typeof(GitHubAppConnectionGitRepositoryAccessCredential) }
    };

    protected override IDictionary<GitRepositoryAccessCredentialType, Type> DerivedTypeMappings => GitCredentialTypeMappings;
    protected override string TypeDesignatingPropertyName => "Type";

    /// <summary>
    /// Anonymous is the fallback type the converter is configured with.
    /// </summary>
    static readonly Type defaultType = typeof(AnonymousGitRepositoryAccessCredential);

    protected override Type DefaultType { get; } = defaultType;
}
