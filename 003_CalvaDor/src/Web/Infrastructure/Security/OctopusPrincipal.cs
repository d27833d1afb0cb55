/*
 * Represents a signed-in user, or a synthetic caller built for one purpose, and exposes itself
 * both as its own Identity and as a Nancy user identity. Instances come only from the CreateFrom
 * and CreateSinglePurpose factories. Identity fields are copied from the user record. Every
 * permission question goes to the all-partitions permission set, usually after
 * LimitToSinglePartition narrows it to one space or to the system partition; that result is cached
 * per partition. The request's principal is read from Thread.CurrentPrincipal through Current or
 * IsEstablished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Threading;
using CalvaDor.MessageContracts;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Authentication;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Identities;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Data;
using Octopus.Data.Model.User;
using Octopus.Diagnostics;
using Octopus.Extensibility;
using CalvaDor.Core.Diagnostics;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Authentication.Identities;
using CalvaDor.Web.Api.Resources.Users;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Extensions;
using IOctopusPrincipal = CalvaDor.Extensibility.Authentication.HostServices.IOctopusPrincipal;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OctopusPrincipal : IOctopusPrincipalInternal
    {
        /// <summary>
        /// Lazy defers hashing until the first read. The factories assign PermissionSet and Id in
        /// an object initializer, which runs after the constructor, so computing the hash in the
        /// constructor would see both as null.
        /// </summary>
        private readonly Lazy<string> authorizationHash;
        /// <summary>
        /// Keyed by space Id, or "system" for the system partition, so each narrowed principal is
        /// built once per principal and then shared across concurrent requests.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISinglePartitionPrincipal> limitedPrincipals;
        private readonly ILog log = Log.Octopus();

        private OctopusPrincipal()
        {
            authorizationHash = new Lazy<string>(ComputeAuthorizationHash);
            limitedPrincipals = new ConcurrentDictionary<string, ISinglePartitionPrincipal>();
            TeamIds = new ReferenceCollection();
        }

        public string Id { get; private set; }
        /// <summary>
        /// The principal's username for the Octopus account.
        /// </summary>
        public string Username { get; private set; }
        public string DisplayName { get; private set; }
        public string EmailAddress { get; private set; }
        public Guid IdentificationToken { get; private set; }
        public bool IsActive { get; private set; }
        AuthenticationSourceDescriptor AuthenticationSource { get; set; }
        /// <summary>
        /// Both properties read AuthenticationSource. CreateFrom rejects a null source and
        /// CreateSinglePurpose builds its own, so a factory-made principal always has one.
        /// </summary>
        public string AuthenticationType => AuthenticationSource.AuthenticationType;
        public string EstablishedWith => AuthenticationSource.EstablishedWith;
        IAllPartitionsPermissionSet PermissionSet { get; set; }

        private ReferenceCollection TeamIds { get; set; }
        public IIdentity Identity => this;
        public string Name => DisplayName;
        /// <summary>
        /// This checks only that an Id is present. Single-purpose principals, which get a random
        /// Guid Id, therefore count as authenticated. IsUnauthenticated instead looks at how the
        /// identity was established.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrWhiteSpace(Id);
        private string[] ExternalGroupIds { get; set; }
        /// <summary>
        /// Lets callers test for a principal on the current thread without risking the
        /// SecurityException that Current throws.
        /// </summary>
        public static bool IsEstablished => Thread.CurrentPrincipal is OctopusPrincipal;
        public string AuthorizationHash => authorizationHash.Value;

        public static OctopusPrincipal Current
        {
            get
            {
                var p = Thread.CurrentPrincipal as OctopusPrincipal;
                if (p == null)
                    throw new SecurityException("An Octopus security context has not been established");
                return p;
            }
        }

        string Nancy.Security.IUserIdentity.UserName => Username;

        /// <summary>
        /// Nancy sees the principal's team Ids as its claims.
        /// </summary>
        IEnumerable<string> Nancy.Security.IUserIdentity.Claims => GetTeams();

        /// <summary>
        /// user, permissionSet and authenticationSource must not be null. teamIds and
        /// externalGroupIds are not checked here.
        /// </summary>
        public static OctopusPrincipal CreateFrom(IUser user,
            IList<string> externalGroupIds,
            IAllPartitionsPermissionSet permissionSet,
            AuthenticationSourceDescriptor authenticationSource,
            ReferenceCollection teamIds
        )
        {
            if (user == null) throw new ArgumentNullException("user");
            if (permissionSet == null) throw new ArgumentNullException("permissionSet");
            if (authenticationSource == null) throw new ArgumentNullException("authenticationSource");

            // A null externalGroupIds becomes an empty array. ToArray copies the list, so later
            // changes by the caller do not reach the principal.
            var p = new OctopusPrincipal
            {
                Id = user.Id,
                Username = user.Username,
                DisplayName = user.DisplayName,
                EmailAddress = user.EmailAddress,
                IsActive = user.IsActive,
                AuthenticationSource = authenticationSource,
                PermissionSet = permissionSet,
                ExternalGroupIds = (externalGroupIds ?? new string[0]).ToArray(),
                IdentificationToken = user.IdentificationToken,
                TeamIds = teamIds
            };

            // A blank display name falls back to the username, and Name then returns it. For
            // example, DisplayName "  " with Username "deploybot" gives DisplayName "deploybot".
            if (string.IsNullOrWhiteSpace(p.DisplayName))
                p.DisplayName = p.Username;

            return p;
        }

        /// <summary>
        /// Purpose becomes the username, the display name and the authentication source. Each call
        /// gets a fresh random Id and identification token, so two principals for the same purpose
        /// never share an Id.
        /// </summary>
        public static OctopusPrincipal CreateSinglePurpose(string purpose, IAllPartitionsPermissionSet permissionSet)
        {
            var p = new OctopusPrincipal
            {
                Id = Guid.NewGuid().ToString(),
                Username = purpose,
                DisplayName = purpose,
                EmailAddress = null,
                IsActive = true,
                AuthenticationSource = new AuthenticationSourceDescriptor(purpose),
                PermissionSet = permissionSet,
                ExternalGroupIds = new string[0],
                IdentificationToken = Guid.NewGuid(),
                TeamIds = new ReferenceCollection()
            };

            return p;
        }

        /// <summary>
        /// Returns true if this is the built-in guest user.
        /// </summary>
        /// <returns>True if guest, false otherwise</returns>
        public bool IsGuestUser()
        {
            // Matches either the fixed guest Id or a Name (the display name) of "guest", both
            // ignoring case. Any user whose display name is "Guest" also counts.
            return string.Equals(Id, "users-guest", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Name, "guest", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsUnauthenticated()
        {
            // True when the identity was established by the UnScopedPrincipalFactory's auth
            // processor, compared ignoring case.
            return string.Equals(EstablishedWith, UnScopedPrincipalFactory.AuthProcessorId, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsInTeam(string teamId)
        {
            return TeamIds.Contains(teamId);
        }

        public bool IsInAnyTeam(IEnumerable<string> teamIds)
        {
            // A null list is treated as empty, which gives false.
            return (teamIds ?? new string[0]).Any(IsInTeam);
        }

        public IList<string> GetTeams()
        {
            // Returns a copy, so callers can change the list without altering the principal's
            // teams.
            return TeamIds.ToList();
        }

        public bool IsInRole(string roleId)
        {
            // Asks the all-partitions set. SinglePartitionPrincipal.IsInRole asks a set narrowed
            // to one partition instead.
            return PermissionSet.IsInRole(roleId);
        }

        public bool IsOctopusAdministrator()
        {
            // Administration is judged only in the system partition, through the cached narrowed
            // principal. The cast throws if that principal does not implement
            // IAuthorizingPrincipal.
            var principal = (IAuthorizingPrincipal)LimitToSinglePartition(SystemPartition.Instance);
            return principal.IsAuthorizedFor(Permission.AdministerSystem);
        }

        public void VerifyIsOctopusAdministrator()
        {
            if (!IsOctopusAdministrator())
            {
                throw new OctopusSecurityException($"The user '{Username}' must be a member of the Octopus Administrators group to perform this action.");
            }
        }

        public ISinglePartitionPrincipal LimitToSinglePartition(ISpacePartition partition)
        {
            // A space partition maps to its space's Id and the system partition to "system"; a
            // space with Id "Spaces-1" is cached under "Spaces-1". In a race, GetOrAdd may build a
            // second SinglePartitionPrincipal, but only one is stored and returned to every
            // caller.
            var id = partition.Visit(sp => sp.Space.Id, sy => "system");
            return limitedPrincipals.GetOrAdd(id, _ => new SinglePartitionPrincipal(this, PermissionSet.LimitTo(partition)));
        }

        string ComputeAuthorizationHash()
        {
            // Lazy's default mode runs this at most once, on the first read of AuthorizationHash.
            return PermissionSet.AuthorizationHash(Id);
        }
    }
}
