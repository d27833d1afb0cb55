/*
 * Abstract base for credential details, with one concrete type per credential kind. It converts to
 * a username and password for repository access and defines equality that subclasses extend.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Git.Credentials;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Model.GitCredentials;

[GenerateIEquatable]
public abstract partial class GitCredentialDetails : IDeepCloneable<GitCredentialDetails>, IEquatable<GitCredentialDetails>
{
    public abstract GitCredentialType Type { get; }

    public abstract RepositoryUsernameAndPassword AsRepositoryUsernameAndPassword();

    public abstract GitCredentialDetails DeepClone();

    public virtual bool Equals(GitCredentialDetails? other)
    {
        // The base holds no fields, so any non-null other counts as equal here; subclasses add
        // their own field checks after calling this.
        if (other == null!) return false;
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as GitCredentialDetails);
    /// <summary>
    /// An empty HashCode gives the same value for every instance, leaving subclasses to mix in
    /// their fields.
    /// </summary>
    public override int GetHashCode() => new HashCode().ToHashCode();
}
