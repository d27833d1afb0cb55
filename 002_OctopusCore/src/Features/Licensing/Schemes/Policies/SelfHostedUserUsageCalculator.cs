/*
 * Adapts the shared UserUsageCalculator helpers to IUserUsageCalculator by running their queries
 * through the injected raw SQL executor.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedUserUsageCalculator : IUserUsageCalculator
    {
        readonly IRawSqlQueryExecutor queryExecutor;

        public SelfHostedUserUsageCalculator(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        /// <summary>
        /// The licenseKey argument is not forwarded. The result depends only on the database and
        /// the optional newUserToAdd.
        /// </summary>
        public int GetUsageForLicensing(LicenseKey licenseKey, User? newUserToAdd = null)
            => UserUsageCalculator.GetUsage(queryExecutor, newUserToAdd: newUserToAdd);

        public int GetActiveUserCountSince(DateTimeOffset from)
            => UserUsageCalculator.GetActiveUserCount(queryExecutor, from);
    }
}
