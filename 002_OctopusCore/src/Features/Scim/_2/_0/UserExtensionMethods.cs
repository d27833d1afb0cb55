/*
 * Maps between stored users and SCIM shapes. A user's external id is a claim on the identity
 * belonging to a given provider, under a key chosen by GetClaimKeyForProvider. Readers return null
 * when the identity or claim is missing, and writers replace or drop the claim. Email helpers turn
 * one address into a SCIM email list and back, and a filter drops ids that start with Teams-.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace Octopus.Core.Features.Scim._2._0
{
    public static class UserExtensionMethods
    {
        /// <summary>
        /// Claim key for the external id on every provider except Entra ID, which uses the key on
        /// the next line.
        /// </summary>
        internal static readonly string ScimExternalIdClaimKey = "eid";
        internal static readonly string EntraIdScimExternalIdClaimKey = "oid";

        public static string GetScimExternalId(this IUser user, IdentityProviderName identityProviderName)
        {
            // SingleOrDefault throws when the user has more than one identity for this provider,
            // in this overload and the UserResource one. With no matching identity, null is passed
            // on and null comes back.
            return GetScimExternalId(user.Identities.Where(x => x.IdentityProviderName == identityProviderName.Value).SingleOrDefault());
        }

        public static string GetScimExternalId(this Identity identity)
        {
            if (identity == null)
            {
                return null;
            }
            var scimExternalIdKey = GetClaimKeyForProvider(identity.IdentityProviderName);
            if (!identity.Claims.TryGetValue(scimExternalIdKey, out var claim))
            {
                return null;
            }
            return claim.Value;
        }

        public static string GetScimExternalId(this UserResource user, IdentityProviderName identityProviderName)
        {
            return GetScimExternalId(user.Identities.Where(x => x.IdentityProviderName == identityProviderName.Value).SingleOrDefault());
        }

        static string GetScimExternalId(this IdentityResource identity)
        {
            if (identity == null)
            {
                return null;
            }
            var externalIdClaimKey = GetClaimKeyForProvider(identity.IdentityProviderName);
            // Returns null when no claim has the key; otherwise it returns the inner value of the
            // first matching claim.
            if (identity.Claims.All(x => x.Key != externalIdClaimKey))
            {
                return null;
            }
            return identity.Claims.First(x => x.Key == externalIdClaimKey).Value.Value;
        }

        public static void SetScimExternalId(this Identity identity, string externalId)
        {
            var externalIdClaimKey = GetClaimKeyForProvider(identity.IdentityProviderName);
            // Any existing claim is removed first, so setting replaces the old value. A null or
            // whitespace externalId leaves the identity with no external id claim at all, the same
            // result as RemoveScimExternalId.
            if (identity.Claims.TryGetValue(externalIdClaimKey, out var claim))
            {
                identity.RemoveClaim(externalIdClaimKey, claim);
            }

            if (!string.IsNullOrWhiteSpace(externalId))
            {
                identity.AddClaim(externalIdClaimKey, externalId, true, true);
            }
        }

        public static void RemoveScimExternalId(this Identity identity)
        {
            var externalIdClaimKey = GetClaimKeyForProvider(identity.IdentityProviderName);
            if (identity.Claims.TryGetValue(externalIdClaimKey, out var claim))
            {
                identity.RemoveClaim(externalIdClaimKey, claim);
            }
        }

        /// <summary>
        /// Brings one claim in line with value. An absent key with a null value does nothing, an
        /// absent key with a value adds the claim, a present key with null removes it, and a
        /// present key with a value changes it in place. The two flags apply only when adding.
        /// </summary>
        public static void MergeClaim(this Identity identity, string key, string value, bool isIdentifyingClaim, bool isServerSideOnly = false)
        {
            if (!identity.Claims.ContainsKey(key))
            {
                if (value != null)
                {
                    identity.AddClaim(key, value, isIdentifyingClaim, isServerSideOnly);
                }
            }
            else if (value == null)
            {
                identity.RemoveClaim(key, identity.Claims[key]);
            }
            else
            {
                identity.ChangeClaim(key, value);
            }
        }

        internal static string GetClaimKeyForProvider(string identityProviderName)
        {
            // Uses an exact, case-sensitive comparison with the Entra ID provider name; any other
            // name, including null, gets the general key.
            return identityProviderName == IdentityProviderName.EntraIdProviderName ? EntraIdScimExternalIdClaimKey : ScimExternalIdClaimKey;
        }

        public static List<ScimEmail> GetScimEmails(this IUser user)
            => GetScimEmails(user.EmailAddress);
                
        public static List<ScimEmail> GetScimEmails(this UserResource user) 
            => GetScimEmails(user.EmailAddress);

        static List<ScimEmail> GetScimEmails(string emailAddress)
        {
            // A null, empty or whitespace address gives an empty list; otherwise the list holds
            // one entry typed work and marked primary.
            return string.IsNullOrWhiteSpace(emailAddress) ? [] : [new ScimEmail(emailAddress, "work", true)];
        }

        public static string GetEmailAddress(this List<ScimEmail> emails)
        {
            // Takes the first entry, in list order, that is typed work in any case or marked
            // primary, and returns its value lowercased and trimmed; no match gives null.
            return emails.FirstOrDefault(x => x.Type.EqualsIgnoreCase("work") || x.Primary)?.Value.ToLower().Trim();
        }
        
        /// <summary>
        /// Lazily yields the kept ids. Each id starting with Teams- in any case, such as teams-12,
        /// is logged as a warning and dropped. Warnings appear only while the sequence is
        /// enumerated, and again on every enumeration.
        /// </summary>
        public static IEnumerable<CalvaDor.MessageContracts.Features.Users.UserId> OmitTeamIdsWithScimWarning(
            this IEnumerable<CalvaDor.MessageContracts.Features.Users.UserId> source, ILogger logger)
        {
            foreach (var teamId in source)
            {
                if (teamId.Value.StartsWith("Teams-", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Warning("SCIM client attempted to provision a nested group {TeamId}, which is unsupported and will be ignored", teamId.Value);
                }
                else
                {
                    yield return teamId;
                }
            }
        }
    }
}
