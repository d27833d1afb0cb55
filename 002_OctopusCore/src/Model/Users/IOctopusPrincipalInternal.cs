using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// An internal principal that holds the full permission set and the session data.
    /// </summary>
    public interface IOctopusPrincipalInternal : IOctopusPrincipal
    {
        /// <summary>
        /// Marks the system user, as distinct from guest and unauthenticated principals.
        /// </summary>
        bool IsSystemUser { get; }
        IAllPartitionsPermissionSet PermissionSet { get; }
        bool IsGuestUser();
        bool IsUnauthenticated();
        bool IsImpersonatedUserWithAllPermissions();
        IList<string> GetTeams();

        /// <summary>
        /// A value that represents the most recent time that the user's permissions were last read.
        /// The value for this property is based on the timestamp of the most recently modified team or user
        /// that the user has been a part of.
        /// </summary>
        string AuthorizationHash { get; }

        /// <summary>
        /// The point in time that the is principal is considered expired. This could be when the session has expired, or when the user cookie has expired.
        /// If the value is null, then there is no defined expiry time.
        /// </summary>
        DateTimeOffset? SourceExpires { get; }
    }
}
