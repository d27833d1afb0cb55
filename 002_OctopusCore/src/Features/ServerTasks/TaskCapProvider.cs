using System;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.ServerTasks
{
    /// <summary>
    /// Caches the licensed task limit; -1 stands for no known limit.
    /// </summary>
    public class TaskCapProvider : ITaskCapProvider
    {
        public const int InvalidTaskCapValue = -1;
        readonly object lockObject;
        readonly ILicenseChecker licenseChecker;

        LicenseKey? licenseKey;
        int? licensedTaskCap;


        public TaskCapProvider(ILicenseChecker licenseChecker)
        {
            lockObject = new object();
            this.licenseChecker = licenseChecker;
        }

        public void UpdateLicense(LicenseKey key)
        {
            lock (lockObject)
            {
                licenseKey = key;
            }
        }

        public int GetCachedLicensedTaskCap()
        {
            // Reads the cache without taking the lock and never refreshes it; callers must call
            // RefreshCachedLicensedTaskCap first.
            return licensedTaskCap ?? InvalidTaskCapValue;
        }

        public void RefreshCachedLicensedTaskCap()
        {
            lock (lockObject)
            {
                // A key given through UpdateLicense always takes precedence and replaces the
                // cached cap on every refresh.
                if (licenseKey != null)
                {
                    licensedTaskCap = licenseKey.TaskLimit.LicensedLimit;
                    return;
                }
            }

            // If this is called multiple times without the license this will only check the license once
            try
            {
                // With no key, the license checker is only asked while nothing is cached yet; a
                // cached value is kept even if the license has changed since.
                var cap = licensedTaskCap ?? licenseChecker.CheckCurrentLicense().GetEffectiveTaskLicenseLimit().LicensedLimit;
                licensedTaskCap = cap;
            }
            catch (InvalidOperationException)
            {
                // If a license is not found, the exception is thrown, just set the licensed task cap to null
                licensedTaskCap = null;
            }
        }
    }
}
