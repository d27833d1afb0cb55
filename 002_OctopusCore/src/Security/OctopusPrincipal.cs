/*
 * Represents a signed-in user as a ClaimsPrincipal that is also its own IIdentity. The constructor
 * is private, so instances come only from the two factories. CreateFrom copies a stored user, its
 * team ids and how it authenticated. CreateSinglePurpose builds a throwaway identity for a named
 * purpose, with a fresh random Id and token on each call. Authorization goes through
 * PermissionSet, and IsInRole is refused. The authorization hash is computed once, on first read,
 * from PermissionSet and Id, so assigning PermissionSet after that read does not change the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Security;

public class OctopusPrincipal : ClaimsPrincipal, IOctopusPrincipalInternal, IOctopusPrincipal
{
    readonly Lazy<string> authorizationHash;

    OctopusPrincipal()
    {
        // The hash is deferred because its callback reads PermissionSet and Id, which the
        // factories' object initializers set only after this constructor returns.
        authorizationHash = new Lazy<string>(ComputeAuthorizationHash);
        // Gives a non-null default; both factories then assign their own collection.
        TeamIds = new ReferenceCollection();
    }

    public string Id { get; private set; }
    public string Username { get; private set; }
    public string? DisplayName { get; private set; }
    public string? EmailAddress { get; private set; }
    public Guid IdentificationToken { get; private set; }
    public bool IsActive { get; private set; }
    AuthenticationSourceDescriptor AuthenticationSource { get; set; }
    public string AuthenticationType => AuthenticationSource.AuthenticationType;
    public string EstablishedWith => AuthenticationSource.EstablishedWith;
    public DateTimeOffset? SourceExpires => AuthenticationSource.Expires;

    public IAllPartitionsPermissionSet PermissionSet { get; set; }
    ReferenceCollection TeamIds { get; set; }

    /// <summary>
    /// The principal is its own identity, so Name, AuthenticationType and IsAuthenticated below
    /// serve as the identity's values.
    /// </summary>
    public override IIdentity Identity => this;

    /// <summary>
    /// Each read wraps the identity in a new ClaimsIdentity.
    /// </summary>
    public override IEnumerable<ClaimsIdentity> Identities => [new ClaimsIdentity(Identity)];

    /// <summary>
    /// Name is the display name, which CreateFrom replaces with Username when it is blank.
    /// </summary>
    public string? Name => DisplayName;

    /// <summary>
    /// Depends only on Id being non-blank, not on how the identity was established.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(Id);

    public string AuthorizationHash => authorizationHash.Value;
    public bool IsSystemUser { get; private set; }

    public static OctopusPrincipal CreateFrom(IUser user, IAllPartitionsPermissionSet permissionSet, AuthenticationSourceDescriptor authenticationSource, ReferenceCollection teamIds)
    {
        if (user is null)
            throw new ArgumentNullException(nameof(user));
        if (permissionSet is null)
            throw new ArgumentNullException(nameof(permissionSet));
        if (authenticationSource is null)
            throw new ArgumentNullException(nameof(authenticationSource));

        // IsSystemUser is true only when user == User.SystemUser; otherwise it keeps its default
        // of false.
        var result = new OctopusPrincipal
        {
            Id = ((Octopus.Data.Model.IId<CalvaDor.MessageContracts.Features.Users.UserId>)user).Id.Value,
            Username = user.Username,
            DisplayName = user.DisplayName,
            EmailAddress = user.EmailAddress,
            IsActive = user.IsActive,
            AuthenticationSource = authenticationSource,
            PermissionSet = permissionSet,
            IdentificationToken = user.IdentificationToken,
            TeamIds = teamIds,
            IsSystemUser = user == User.SystemUser
        };

        // For example, a display name of "" or "  " becomes the Username.
        if (string.IsNullOrWhiteSpace(result.DisplayName))
        {
            result.DisplayName = result.Username;
        }

        return result;
    }

    /// <summary>
    /// Two calls with the same purpose give different Ids and tokens. IsSystemUser stays false.
    /// </summary>
    public static OctopusPrincipal CreateSinglePurpose(string purpose, IAllPartitionsPermissionSet permissionSet)
    {
        return new OctopusPrincipal
        {
            // Purposes have no fixed identity, so are different on each activation
            Id = Guid.NewGuid().ToString(),
            Username = purpose,
            DisplayName = purpose,
            EmailAddress = null,
            IsActive = true,
            AuthenticationSource = new AuthenticationSourceDescriptor(purpose),
            PermissionSet = permissionSet,
            IdentificationToken = Guid.NewGuid(),
            TeamIds = new ReferenceCollection()
        };
    }

    public bool IsGuestUser()
    {
        // Matches either the fixed guest id or a Name of "guest" in any casing, such as "Guest".
        return Id.Equals(User.GuestUserId) || string.Equals(Name, "guest", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsUnauthenticated()
    {
        // Decided only by the EstablishedWith text "AuthProcessor", compared ignoring case.
        return string.Equals(EstablishedWith, "AuthProcessor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for the impersonated system admin that runs work as a user with all permissions.
    /// </summary>
    public bool IsImpersonatedUserWithAllPermissions() => Username == UnScopedPrincipalFactory.ImpersonatedSystemAdminId;

    public bool IsInTeam(string teamId)
    {
        return TeamIds.Contains(teamId);
    }

    public bool IsInAnyTeam(IEnumerable<string> teamIds)
    {
        // A null list is treated as empty, so the result is false.
        return (teamIds ?? []).Any(IsInTeam);
    }

    public IList<string> GetTeams()
    {
        // ToList returns a new list, so callers can change it without touching the principal's
        // teams.
        return TeamIds.ToList();
    }

    public override bool IsInRole(string roleId)
    {
        // Always throws; permission checks go through PermissionSet instead.
        throw new NotSupportedException("Please make use of permissions sets instead of checking the principal directly. Look for examples in the CalvaDor.Permissions namespace.");
    }

    /// <summary>
    /// Runs at most once, through the lazy field.
    /// </summary>
    string ComputeAuthorizationHash()
    {
        return PermissionSet.AuthorizationHash(Id);
    }
}
