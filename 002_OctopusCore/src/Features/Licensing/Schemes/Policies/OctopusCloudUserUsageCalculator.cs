/*
 * Counts users for Octopus Cloud licensing by calling the shared UserUsageCalculator with a fixed
 * list of excluded user names and email domains. The queries run through the injected raw SQL
 * executor.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class OctopusCloudUserUsageCalculator : IUserUsageCalculator
    {
        private static readonly string[] CloudExcludedUserNames = ["octoadmin"];
        private static readonly string[] CloudExcludedUserEmailDomains = ["octopus.com"];
        private readonly IRawSqlQueryExecutor queryExecutor;

        public OctopusCloudUserUsageCalculator(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public int GetUsageForLicensing(LicenseKey licenseKey, User? newUserToAdd = null)
        {
            // Union merges the built-in domains with the license key's own and drops duplicates,
            // so a domain listed in both appears only once.
            var excludedEmailDomains = CloudExcludedUserEmailDomains
                .Union(licenseKey.ExcludedUserEmailDomains)
                .ToArray();

            return UserUsageCalculator.GetUsage(queryExecutor, CloudExcludedUserNames, excludedEmailDomains, newUserToAdd);
        }

        public int GetActiveUserCountSince(DateTimeOffset from)
        {
            // Only the built-in exclusions apply here. No license key is involved, so users in
            // key-specific excluded domains are still counted.
            return UserUsageCalculator.GetActiveUserCount(queryExecutor, from, CloudExcludedUserNames, CloudExcludedUserEmailDomains);
        }
    }
}
