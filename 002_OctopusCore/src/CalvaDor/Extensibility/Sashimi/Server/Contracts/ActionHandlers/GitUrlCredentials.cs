using Octopus.Data.Model;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// The credentials resolved for one Git repository address.
/// </summary>
public class GitUrlCredentials
{
    public Uri Url { get; set; } = null!;
    public string Username { get; set; } = null!;
    public SensitiveString Password { get; set; } = null!;
}
