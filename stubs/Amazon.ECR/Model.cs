// Stand-in for the AWS SDK's ECR client (outside code that no registry here serves): the request and response of GetAuthorizationToken, written from this program's calls.
namespace Amazon.ECR.Model;

/// <summary>Asks for a registry login token for the caller's default registry.</summary>
public class GetAuthorizationTokenRequest
{
}

public class GetAuthorizationTokenResponse
{
    public List<AuthorizationData> AuthorizationData { get; set; } = new();
}

/// <summary>
/// A registry login: a Base64 "user:password" token, when it expires and the registry address to
/// log in to.
/// </summary>
public class AuthorizationData
{
    public string AuthorizationToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public string ProxyEndpoint { get; set; } = "";
}
