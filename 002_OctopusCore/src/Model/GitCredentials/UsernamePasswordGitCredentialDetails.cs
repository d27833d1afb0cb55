/*
 * Stores Git credential details as a username and a sensitive password, validating both in the
 * public constructor and in the change methods. They convert to RepositoryUsernameAndPassword by
 * unwrapping the password value. Equality compares usernames by value but passwords by reference,
 * and DeepClone shares the password object, so a clone equals its source.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Equatable;
using Octopus.Git.Credentials;
using CalvaDor.MessageContracts.Features.GitCredentials;
using SensitiveStringOctostache = Octopus.Data.Model.SensitiveString;

namespace Octopus.Core.Model.GitCredentials;

[GenerateIEquatable]
public partial class UsernamePasswordGitCredentialDetails : GitCredentialDetails, IEquatable<UsernamePasswordGitCredentialDetails>
{
    /// <summary>
    /// This constructor skips validation and leaves Username and Password unset.
    /// </summary>
    protected UsernamePasswordGitCredentialDetails()
    {
    }
    public UsernamePasswordGitCredentialDetails(string username, SensitiveStringOctostache password)
    {
        ChangeUsername(username);
        // ChangeUsername has already rejected a blank username; a null password is rejected here.
        Password = password ?? throw new ArgumentNullException(nameof(password));
    }

    public override GitCredentialType Type => GitCredentialType.UsernamePassword;

    public string Username { get; private set; }
    public SensitiveStringOctostache Password { get; private set; }

    [MemberNotNull(nameof(Username))]
    public void ChangeUsername(string username)
    {
        Ensure.IsNotNullOrWhitespace(username, nameof(username));
        // Unlike GitCredential names, the username is stored untrimmed.
        Username = username;
    }

    public void ChangePassword(string password)
    {
        // Null and "" are rejected, but a whitespace-only password such as " " is accepted.
        if (string.IsNullOrEmpty(password))
        {
            throw new DomainException("Password cannot be null or empty");
        }

        Password = password.ToSensitiveString();
    }

    public override RepositoryUsernameAndPassword AsRepositoryUsernameAndPassword() =>
        new RepositoryUsernameAndPassword(Username, Password.Value);

    public override UsernamePasswordGitCredentialDetails DeepClone()
    {
        // The clone reuses the same Password instance, which keeps it equal to the original under
        // the reference check in Equals.
        return new UsernamePasswordGitCredentialDetails(Username, Password);
    }

    public virtual bool Equals(UsernamePasswordGitCredentialDetails? other)
    {
        // The base check returns false for null, so other is non-null from here on.
        if (!base.Equals(other)) return false;
        if (Username != other.Username) return false;
        // Two details built from separately created but identical passwords compare unequal; only
        // a shared instance, as from DeepClone, passes.
        if (!ReferenceEquals(Password, other.Password)) return false;
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as UsernamePasswordGitCredentialDetails);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(base.GetHashCode());
        if (Username != null) hash.Add(Username);
        if (Password is not null) hash.Add(Password);
        return hash.ToHashCode();
    }
}
