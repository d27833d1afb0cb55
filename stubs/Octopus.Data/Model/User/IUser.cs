// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model.User;

/// <summary>
/// A person or service account that can sign in. Its id is the program's own id type, so it is not
/// named here: the user class gives it through its document interface.
/// </summary>
public interface IUser
{
    string? Username { get; }
    string? DisplayName { get; }
    string? EmailAddress { get; }
    bool IsActive { get; }
    bool IsService { get; }
    Guid IdentificationToken { get; }
    IReadOnlyCollection<Identity> Identities { get; }

    /// <summary>When the account was made.</summary>
    DateTimeOffset Created { get; }

    /// <summary>When the account was last changed.</summary>
    DateTimeOffset LastModified { get; }

    /// <summary>False when the user has revoked tokens issued at that moment (for example all tokens issued before some time).</summary>
    bool ValidateAccessToken(DateTimeOffset tokenIssuedAt);

    /// <summary>The external security groups of every identity provider.</summary>
    IEnumerable<string> GetSecurityGroups();

    /// <summary>The external security groups one identity provider gave, or null when it gave none.</summary>
    IReadOnlyCollection<string>? GetSecurityGroups(string provider);
}
