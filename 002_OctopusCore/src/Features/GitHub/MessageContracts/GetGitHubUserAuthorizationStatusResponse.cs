/*
 * Reports two flags, whether the user is authorized and whether authorization is possible, and can
 * optionally include user and token details. Three factory methods build the common shapes:
 * authorized with a flag, authorized with details, and unauthorized. A separate class holds the
 * details.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubUserAuthorizationStatusResponse
{
    public GetGitHubUserAuthorizationStatusResponse(bool isAuthorized, bool canAuthorize)
    {
        IsAuthorized = isAuthorized;
        CanAuthorize = canAuthorize;
    }

    protected GetGitHubUserAuthorizationStatusResponse()
    {
    }

    [Required]
    public bool IsAuthorized { get; protected set; }

    [Required]
    public bool CanAuthorize { get; protected set; }

    [Optional]
    public GetGitHubUserAuthorizationStatusResponseUserDetails UserDetails { get; set; }

    /// <summary>
    /// Sets IsAuthorized to true, copies canAuthorize and leaves UserDetails null. For example,
    /// Authorized(false) yields IsAuthorized true with CanAuthorize false.
    /// </summary>
    public static GetGitHubUserAuthorizationStatusResponse Authorized(bool canAuthorize)
    {
        return new GetGitHubUserAuthorizationStatusResponse(true, canAuthorize);
    }

    /// <summary>
    /// Forces both flags to true and fills UserDetails from the six arguments, so a response built
    /// with details always reports CanAuthorize as true.
    /// </summary>
    public static GetGitHubUserAuthorizationStatusResponse Authorized(string login, string name, string primaryEmail, string avatarUrl, DateTimeOffset tokenValidTo, DateTimeOffset refreshTokenValidTo)
    {
        return new GetGitHubUserAuthorizationStatusResponse(true, true)
        {
            UserDetails = new GetGitHubUserAuthorizationStatusResponseUserDetails(login, name, primaryEmail, avatarUrl, tokenValidTo, refreshTokenValidTo)
        };
    }

    /// <summary>
    /// IsAuthorized is always false here. For example, Unauthorized(true) gives CanAuthorize true
    /// with UserDetails null.
    /// </summary>
    public static GetGitHubUserAuthorizationStatusResponse Unauthorized(bool canAuthorize) => new(false, canAuthorize);
}

/// <summary>
/// Values are set only through this constructor or by subclasses. The two DateTimeOffset expiry
/// values are stored unchanged, and nothing checks that either is in the future.
/// </summary>
public class GetGitHubUserAuthorizationStatusResponseUserDetails
{
    public GetGitHubUserAuthorizationStatusResponseUserDetails(string login,
        string name,
        string primaryEmail,
        string avatarUrl,
        DateTimeOffset tokenValidTo,
        DateTimeOffset refreshTokenValidTo)
    {
        Login = login;
        Name = name;
        PrimaryEmail = primaryEmail;
        AvatarUrl = avatarUrl;
        TokenValidTo = tokenValidTo;
        RefreshTokenValidTo = refreshTokenValidTo;
    }

    public string Login { get; protected set; }

    public string Name { get; protected set; }

    public string PrimaryEmail { get; protected set; }

    public string AvatarUrl { get; protected set; }

    public DateTimeOffset TokenValidTo { get; protected set; }

    public DateTimeOffset RefreshTokenValidTo { get; protected set; }
}
