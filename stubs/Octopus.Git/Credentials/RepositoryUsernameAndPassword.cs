// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Net.Http.Headers;
using System.Text;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace Octopus.Git.Credentials;

public class RepositoryUsernameAndPassword : IEquatable<RepositoryUsernameAndPassword>
{
    public RepositoryUsernameAndPassword(string username, string password)
    {
        Username = username;
        Password = password;
    }

    public string Username { get; }

    public string Password { get; }

    public bool Equals(RepositoryUsernameAndPassword? other)
        => other is not null && Username == other.Username && Password == other.Password;

    public override bool Equals(object? obj) => Equals(obj as RepositoryUsernameAndPassword);

    public override int GetHashCode() => HashCode.Combine(Username, Password);

    // The password never appears in logs or messages.
    public override string ToString() => Username;
}

public static class RepositoryUsernameAndPasswordExtensionMethods
{
    /// <summary>
    /// The handler LibGit2Sharp asks for credentials; null (no handler) for anonymous access.
    /// </summary>
    public static CredentialsHandler? ToLibGit2SharpCredentialHandler(this RepositoryUsernameAndPassword? credential)
    {
        if (credential is null)
            return null;
        return (_, _, _) => new UsernamePasswordCredentials { Username = credential.Username, Password = credential.Password };
    }

    /// <summary>Sends the user name and password as HTTP basic authentication on every request of the client.</summary>
    public static void AuthorizeHttpClientUsingBasic(this RepositoryUsernameAndPassword credential, HttpClient client)
    {
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credential.Username}:{credential.Password}"));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
    }

    /// <summary>The same user name and password (or token) for the GitHub API client, as basic authentication.</summary>
    public static Octokit.Credentials ToGitHubCredentials(this RepositoryUsernameAndPassword credential)
        => new(credential.Username, credential.Password, Octokit.AuthenticationType.Basic);
}
