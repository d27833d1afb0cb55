namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Account details that sign in with an OpenID Connect token: the audience the token is for, the
/// claims it carries and the keys of the subject it is issued for, by the use it is made for.
/// </summary>
public interface IOpenIdConnectAccountDetails
{
    /// <summary>The token issued for the current use, written on the details before they are used.</summary>
    string Jwt { get; set; }

    string Audience { get; }

    IEnumerable<string> DeploymentSubjectKeys { get; }

    IEnumerable<string> HealthCheckSubjectKeys { get; }

    IEnumerable<string> AccountTestSubjectKeys { get; }

    IReadOnlyDictionary<string, string> CustomClaims { get; }
}
