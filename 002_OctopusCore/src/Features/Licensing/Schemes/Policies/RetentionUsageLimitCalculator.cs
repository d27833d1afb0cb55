/*
 * Decides whether retention settings, stored or proposed, go beyond a retention license limit
 * measured in days. HasNonCompliantRetentionPolicies scans the database directly with two queries.
 * One flattens each lifecycle's own release retention policy and each of its phases' policies into
 * type, unit and quantity rows. The other reads the unreleased package retention days of built-in
 * feeds. Every row is rated by IsNonCompliant, which dispatches on the runtime type of the setting
 * to the release policy or space default rules, or compares a day count directly.
 */
using System;
using System.Data;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public partial class RetentionUsageLimitCalculator
    {
        private const string FeedsQuery = "SELECT CAST(JSON_VALUE([JSON], '$.DeleteUnreleasedPackagesAfterDays') AS INT) FROM [dbo].[Feed] WHERE [FeedType] = 'BuiltIn'";

        /// <summary>
        /// UNION ALL stacks the lifecycle-level policy JSON with one row per phase policy, and
        /// OUTER APPLY keeps lifecycles that have no phases. The outer OPENJSON splits each policy
        /// into Type, Unit and QuantityToKeep, and rows without policy JSON are dropped. Column
        /// paths come from nameof, so they track the model's property names.
        /// </summary>
        private const string LifecyclesQuery = @"SELECT [Type], [Unit], [QuantityToKeep] FROM
(SELECT JSON_QUERY([JSON], '$." + nameof(Lifecycle.ReleaseRetentionPolicy) + @"') AS [PolicyJson]
FROM [dbo].[Lifecycle]
UNION ALL
SELECT [PhaseReleaseRetention] FROM [dbo].[Lifecycle] OUTER APPLY OPENJSON(JSON_QUERY([JSON], '$." + nameof(Lifecycle.Phases) + @"')) WITH (
    [PhaseReleaseRetention] NVARCHAR(MAX) '$." + nameof(Phase.ReleaseRetentionPolicy) + @"' AS JSON)) AS x
OUTER APPLY OPENJSON([PolicyJson]) 
WITH ([Type] NVARCHAR(MAX) '$." + nameof(ReleaseRetentionPolicy.Type) + @"', 
[Unit] NVARCHAR(MAX) '$." + nameof(CountBasedReleaseRetentionPolicy.Unit) + @"', 
[QuantityToKeep] INT '$." + nameof(CountBasedReleaseRetentionPolicy.QuantityToKeep) + @"')
WHERE [PolicyJson] IS NOT NULL";

        /// <summary>
        /// Reads every row of both queries without stopping at the first failure, OR-ing each
        /// rating into one flag. A single non-compliant lifecycle, phase or feed therefore makes
        /// the result true. An unlimited limit returns false without touching the database.
        /// </summary>
        internal static bool HasNonCompliantRetentionPolicies(IRawSqlQueryExecutor queryExecutor, RetentionLicenseLimit limit)
        {
            if (limit.IsUnlimited)
            {
                return false;
            }
            var isNonCompliant = false;

            queryExecutor.ExecuteReader(LifecyclesQuery, reader =>
            {
                while (reader.Read())
                {
                    // Each row is rebuilt into a policy object so stored policies are rated by the
                    // same rules as proposed ones; a type outside the three handled cases is
                    // skipped.
                    var type = reader.GetString(0).ToEnum<ReleaseRetentionPolicyType>();

                    switch (type)
                    {
                        case ReleaseRetentionPolicyType.Count:
                            var unit = reader.GetString(1).ToEnum<RetentionPolicyUnit>();
                            var quantity = reader.GetInt32(2);

                            var policy = new CountBasedReleaseRetentionPolicy(quantity, unit);
                            isNonCompliant |= IsNonCompliant(policy, limit);
                            break;
                        case ReleaseRetentionPolicyType.Forever:
                            isNonCompliant |= IsNonCompliant(new ForeverReleaseRetentionPolicy(), limit);
                            break;
                        case ReleaseRetentionPolicyType.Default:
                            isNonCompliant |= IsNonCompliant(new DefaultReleaseRetentionPolicy(), limit);
                            break;
                    }
                }
            });

            queryExecutor.ExecuteReader(FeedsQuery, reader =>
            {
                while (reader.Read())
                {
                    // A NULL column is passed on as a null day count rather than zero, so it is
                    // rated as a missing retention period.
                    int? days = reader.IsDBNull(0) ? null : reader.GetInt32(0);
                    isNonCompliant |= IsNonCompliant(days, limit);
                }
            });

            return isNonCompliant;
        }

        /// <summary>
        /// Rates one retention setting against the limit: a release retention policy, a space default
        /// release retention policy, or a package retention period in days (null keeps packages
        /// without end, so it breaks any limit). The stored-policy scan rates against the effective
        /// limit (the licensed limit plus its overrun); compareExactValue rates a proposed policy
        /// against the licensed limit itself. An unlimited limit passes everything.
        /// </summary>
        internal static bool IsNonCompliant<T>(T retentionPolicy, RetentionLicenseLimit limit, bool compareExactValue = false)
        {
            if (limit.IsUnlimited)
            {
                return false;
            }

            var limitToCheckAgainst = compareExactValue ? limit.LicensedLimit : limit.EffectiveLimit;

            // An int? argument with a value matches the int case, and one without a value matches
            // null. Example with an effective limit of 30: 45 days is non-compliant, while 30 is
            // not.
            return retentionPolicy switch
            {
                ReleaseRetentionPolicy releasePolicy => IsReleaseRetentionPolicyNonCompliant(releasePolicy, limitToCheckAgainst),
                SpaceDefaultLifecycleReleaseRetentionPolicy spaceDefaultPolicy => IsSpaceDefaultRetentionPolicyNonCompliant(spaceDefaultPolicy, limitToCheckAgainst),
                int days => days > limitToCheckAgainst,
                null => true,
                _ => throw new InvalidOperationException($"Unknown retention policy: {retentionPolicy}")
            };
        }

        /// <summary>
        /// Default and Forever release policies always fail a limited license. A count-based policy
        /// passes only when it keeps by days and keeps no more days than the limit, e.g. 20 days
        /// against 30 passes, while any non-day unit fails whatever the quantity.
        /// </summary>
        static bool IsReleaseRetentionPolicyNonCompliant(ReleaseRetentionPolicy releasePolicy, int limitToCheckAgainst)
        {
            return releasePolicy switch
            {
                DefaultReleaseRetentionPolicy _ => true,
                ForeverReleaseRetentionPolicy _ => true,
                CountBasedReleaseRetentionPolicy countBased => countBased.Unit != RetentionPolicyUnit.Days ||
                                                               countBased.QuantityToKeep > limitToCheckAgainst,
                _ => throw new InvalidOperationException($"Unknown retention policy: {releasePolicy}"),
            };
        }

        /// <summary>
        /// For space defaults, the only passing case is the Default strategy measured in days
        /// within the limit; Forever and Count strategies always fail, and any other strategy value
        /// throws.
        /// </summary>
        static bool IsSpaceDefaultRetentionPolicyNonCompliant(SpaceDefaultLifecycleReleaseRetentionPolicy spaceDefaultPolicy, int limitToCheckAgainst)
        {
            switch (spaceDefaultPolicy.Strategy)
            {
                case ReleaseRetentionPolicyType.Default:
                    return spaceDefaultPolicy.RetentionUnit != RetentionPolicyUnit.Days || spaceDefaultPolicy.QuantityToKeep > limitToCheckAgainst;

                case ReleaseRetentionPolicyType.Forever:
                case ReleaseRetentionPolicyType.Count:
                    return true;

                default:
                    throw new InvalidOperationException($"Unknown retention policy strategy: {spaceDefaultPolicy.Strategy}");
            }
        }
    }
}
