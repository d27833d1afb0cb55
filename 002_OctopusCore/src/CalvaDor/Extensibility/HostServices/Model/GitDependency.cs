using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Data.Model.Cloning;

namespace CalvaDor.Extensibility.HostServices.Model;

/// <summary>
/// A Git repository an action uses: the repository and its default branch, which files it needs,
/// how it is reached (the credential type, and the library credential or GitHub connection when
/// one is used) and its properties. The action's primary dependency has an empty name.
/// </summary>
public class GitDependency : IDeepCloneable<GitDependency>, IEquatable<GitDependency>
{
    /// <summary>
    /// A dependency known so far only by its name; the rest is filled in afterwards.
    /// </summary>
    public GitDependency(string name)
        : this(name, string.Empty, string.Empty, Array.Empty<string>(), GitCredentialType.Anonymous, null, null, null)
    {
    }

    public GitDependency(
        string name,
        string repositoryUri,
        string defaultBranch,
        string[]? filePathFilters,
        GitCredentialType gitCredentialType,
        string? gitCredentialId,
        string? gitHubConnectionId,
        string? stepPackageInputsReferenceId)
    {
        Name = name ?? string.Empty;
        RepositoryUri = repositoryUri;
        DefaultBranch = defaultBranch;
        FilePathFilters = filePathFilters ?? Array.Empty<string>();
        GitCredentialType = gitCredentialType;
        GitCredentialId = gitCredentialId.ToGitCredentialId();
        GitHubConnectionId = gitHubConnectionId.ToGitHubAppConnectionId();
        StepPackageInputsReferenceId = stepPackageInputsReferenceId;
        Properties = new Dictionary<string, string>();
    }

    /// <summary>
    /// Empty for the action's primary dependency.
    /// </summary>
    public string Name { get; set; }

    public string RepositoryUri { get; set; }

    public string DefaultBranch { get; set; }

    public string[] FilePathFilters { get; set; }

    public GitCredentialType GitCredentialType { get; set; }

    /// <summary>
    /// The library credential, when <see cref="GitCredentialType"/> is Library.
    /// </summary>
    public GitCredentialId? GitCredentialId { get; set; }

    /// <summary>
    /// The GitHub connection, when <see cref="GitCredentialType"/> is GitHubConnection.
    /// </summary>
    public GitHubAppConnectionId? GitHubConnectionId { get; set; }

    public string? StepPackageInputsReferenceId { get; set; }

    public IDictionary<string, string> Properties { get; private set; }

    public bool IsPrimaryDependency => Name == string.Empty;

    public GitDependency DeepClone()
    {
        var clone = (GitDependency)MemberwiseClone();
        clone.FilePathFilters = FilePathFilters.ToArray();
        clone.Properties = new Dictionary<string, string>(Properties);
        return clone;
    }

    public bool Equals(GitDependency? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Name == other.Name
               && RepositoryUri == other.RepositoryUri
               && DefaultBranch == other.DefaultBranch
               && FilePathFilters.SequenceEqual(other.FilePathFilters)
               && GitCredentialType == other.GitCredentialType
               && Equals(GitCredentialId, other.GitCredentialId)
               && Equals(GitHubConnectionId, other.GitHubConnectionId)
               && StepPackageInputsReferenceId == other.StepPackageInputsReferenceId
               && Properties.Count == other.Properties.Count
               && Properties.All(p => other.Properties.TryGetValue(p.Key, out var value) && value == p.Value);
    }

    public override bool Equals(object? obj) => obj is GitDependency other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Name, RepositoryUri, DefaultBranch, GitCredentialType, GitCredentialId, GitHubConnectionId);

    public override string ToString() => IsPrimaryDependency ? RepositoryUri : $"{Name} ({RepositoryUri})";
}
