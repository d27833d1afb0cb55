/*
 * Wraps a license checker in an in-memory cache that holds one result under a single fixed key for
 * one minute, so repeated checks in that window reuse it. GetPermissionsMode reads through the
 * same cached check. Invalidate removes the entry, so the next call runs the underlying checker
 * again.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing
{
    public class CachedLicenseChecker : ICachedLicenseChecker
    {
        private const string CacheKey = "LicenceChecker";
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromMinutes(1);
        
        private readonly ILicenseChecker licenseChecker;
        private readonly IMemoryCache cache;

        public CachedLicenseChecker(ILicenseChecker licenseChecker, IMemoryCache cache)
        {
            this.licenseChecker = licenseChecker;
            this.cache = cache;
        }
        public LicenseCheckResult CheckCurrentLicense()
        {
            // The expiry is set inside the factory, so it applies only when a new entry is built.
            // If the cached or newly built value is null, the underlying checker is called again
            // directly and that result is not cached.
            return
                cache.GetOrCreate(CacheKey,
                    entry =>
                    {
                        var result = licenseChecker.CheckCurrentLicense();
                        entry.AbsoluteExpirationRelativeToNow = CacheExpiry;
                        return result;
                    })
                ?? licenseChecker.CheckCurrentLicense();
        }

        public LicenseKey.PermissionsMode GetPermissionsMode()
        {
            return CheckCurrentLicense().EffectiveLicenseKey.Permissions;
        }

        public void Invalidate()
        {
            cache.Remove(CacheKey);
        }
    }
}
