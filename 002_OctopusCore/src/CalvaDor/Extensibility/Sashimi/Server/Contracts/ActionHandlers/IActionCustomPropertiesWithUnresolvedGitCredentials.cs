using Octopus.Data.Model;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// Custom properties that name Git repositories whose credentials the server resolves before the
/// action runs: it asks for the addresses, looks the credentials up and hands them back.
/// </summary>
public interface IActionCustomPropertiesWithUnresolvedGitCredentials
{
    Uri[] GetGitCredentialsToResolve();

    /// <summary>
    /// Item1 is the repository address, Item2 the username and Item3 the password.
    /// </summary>
    void SetCredentials((Uri, string, SensitiveString)[] gitCredentials);
}
