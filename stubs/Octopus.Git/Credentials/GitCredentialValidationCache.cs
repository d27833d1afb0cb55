// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Git.Credentials;

/// <summary>
/// Remembers, for each repository, the read credential last seen to connect, so that a check is
/// needed only when the credential changes (a new token, a changed password).
/// </summary>
public interface IGitCredentialValidationCache
{
    bool IsStillValid(RepositoryUsernameAndPassword? credential, Uri uri);

    void UpdateAsValid(RepositoryUsernameAndPassword? credential, Uri uri);
}

public class GitCredentialValidationCache : IGitCredentialValidationCache
{
    // Only a hash of the credential is kept, never the password itself.
    readonly ConcurrentDictionary<string, string> lastValid = new(StringComparer.OrdinalIgnoreCase);

    public bool IsStillValid(RepositoryUsernameAndPassword? credential, Uri uri)
        => lastValid.TryGetValue(Key(uri), out var hash) && hash == Hash(credential);

    public void UpdateAsValid(RepositoryUsernameAndPassword? credential, Uri uri)
        => lastValid[Key(uri)] = Hash(credential);

    static string Key(Uri uri) => uri.AbsoluteUri;

    static string Hash(RepositoryUsernameAndPassword? credential)
    {
        if (credential is null)
            return "anonymous";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(credential.Username + "\n" + credential.Password));
        return Convert.ToHexString(bytes);
    }
}
