namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// What an account signs in with: a secret (a password, a key or a token) and, where the account
/// has one, a user name.
/// </summary>
public class Credentials
{
    public Credentials(string secret)
    {
        Secret = secret;
    }

    public Credentials(string username, string secret)
    {
        Username = username;
        Secret = secret;
    }

    public string? Username { get; }

    public string Secret { get; }
}
