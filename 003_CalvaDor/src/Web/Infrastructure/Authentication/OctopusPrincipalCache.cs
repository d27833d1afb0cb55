/*
 * Caches principals, with their loaded permissions, under keys built from either an API key or an
 * identification token. On a cache miss, the user is looked up in the user store and handed to
 * IOctopusPrincipalLoader; a user that can't be found yields null. Every key starts with the class
 * name, so InvalidateAll can clear both kinds of entry at once. InvalidateFor first clears the
 * user's stored group ids and then drops the token entry.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Repositories;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;
using Octopus.Diagnostics;
using CalvaDor.Caching;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Time;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class OctopusPrincipalCache : IOctopusPrincipalCache, IPrincipalCache
    {
        /// <summary>
        /// Shared prefix for every key this cache writes. InvalidateAll relies on it to find only
        /// these entries.
        /// </summary>
        static readonly string CacheKeyPrefix = nameof(OctopusPrincipalCache);

        private readonly IOctopusCache cache;
        private readonly ILog log;
        private readonly IOctopusUserStore userStore;
        private readonly IOctopusPrincipalLoader octopusPrincipalLoader;
        private readonly IInvalidateUserExternalGroupsOnLogout externalGroupsInvalidator;
        private readonly IClock clock;

        public OctopusPrincipalCache(IOctopusCache cache,
            ILog log,
            IOctopusUserStore userStore,
            IOctopusPrincipalLoader octopusPrincipalLoader,
            IInvalidateUserExternalGroupsOnLogout externalGroupsInvalidator,
            IClock clock)
        {
            this.cache = cache;
            this.log = log;
            this.userStore = userStore;
            this.octopusPrincipalLoader = octopusPrincipalLoader;
            this.externalGroupsInvalidator = externalGroupsInvalidator;
            this.clock = clock;
        }

        public IOctopusPrincipalInternal GetPrincipalForApiKey(string candidateApiKey)
        {
            var cacheKey = BuildCacheKeyFromApiKey(candidateApiKey);

            // The factory runs only on a cache miss. The new entry is given an absolute expiry ten
            // minutes after the clock's current UTC time.
            return cache.GetOrAdd(cacheKey,
                () =>
                {
                    IUser user;

                    // An unknown API key returns null before any permissions are loaded.
                    if (!userStore.TryGetByApiKey(candidateApiKey, out var apiKey, out user))
                    {
                        return null;
                    }

                    // The matched API key record becomes the authentication source, so the
                    // principal knows it came from that key.
                    return GetPrincipalForUserOrDefault(user,
                        AuthenticationSourceDescriptor.ApiKey(apiKey));
                },
                clock.GetUtcTime().AddMinutes(10));
        }

        public IOctopusPrincipalInternal GetPrincipalForIdentificationToken(System.Guid identificationToken, AuthenticationSourceDescriptor authenticationSource)
        {
            var cacheKey = BuildCacheKeyFromIdentificationToken(identificationToken);

            return cache.GetOrAdd(cacheKey,
                () =>
                {
                    // The cast selects the IUserStore token lookup. A null user falls through to a
                    // null principal in GetPrincipalForUserOrDefault.
                    var user = ((IUserStore)userStore).GetByIdentificationToken(identificationToken);

                    return GetPrincipalForUserOrDefault(user, authenticationSource);
                },
                clock.GetUtcTime().AddMinutes(10));
        }

        private IOctopusPrincipalInternal GetPrincipalForUserOrDefault(IUser user, AuthenticationSourceDescriptor authenticationSource)
        {
            if (user == null)
            {
                return null;
            }

            log.Trace("Loading permissions for user: " + user.Username);
            return octopusPrincipalLoader.GetPrincipalForUser(user, authenticationSource);
        }

        public void InvalidateAll()
        {
            // Both key builders use CacheKeyPrefix, so this removes API-key entries and token
            // entries alike.
            cache.RemoveWhere(key => key.StartsWith(CacheKeyPrefix));
        }

        public void InvalidateFor(IOctopusPrincipal principal)
        {
            if (principal == null)
                return;
            
            // The group ids are cleared before the cache entry is dropped. Only the
            // identification-token key is deleted; API-key entries for the same user stay until
            // they expire or InvalidateAll runs.
            externalGroupsInvalidator.InvalidateExternalGroups(principal.Id);

            var cacheKey = BuildCacheKeyFromIdentificationToken(principal.IdentificationToken);
            cache.Delete(cacheKey);
        }

        static string BuildCacheKeyFromIdentificationToken(System.Guid identificationToken)
        {
            // Keys take the form OctopusPrincipalCache-<guid>. API-key keys use the same format
            // with the key text in place of the guid.
            return $"{CacheKeyPrefix}-{identificationToken}";
        }

        static string BuildCacheKeyFromApiKey(string apiKey)
        {
            return $"{CacheKeyPrefix}-{apiKey}";
        }
    }
}
