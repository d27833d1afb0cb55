/*
 * Compares the number of recently active server nodes with the licence's node limit and records
 * the outcome on a LicenseCheckResultBuilder. GetUsage does the counting for both public methods.
 * It picks one of two prebuilt SQL queries, depending on whether the node table has a LastSeen
 * column. It reads the names of nodes seen within the offline window and adds any nodes about to
 * be created. Apply turns that count into a blocking error, a warning or an informational message.
 * CanSafelyAddNodes uses the same count to give a yes/no answer before nodes are added.
 */
using System.Collections.Generic;
using System.Data;
using NodaTime;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

/// <summary>
/// Licence policy for active CalvaDor nodes. Blocks activities past the effective limit,
/// warns in overrun, and otherwise reports how the cluster uses its licence.
/// </summary>
public class SelfHostedNodeLimitPolicy : ILicensingPolicy
{
    readonly IRawSqlQueryExecutor queryExecutor;
    readonly IClock clock;

    public SelfHostedNodeLimitPolicy(IRawSqlQueryExecutor queryExecutor, IClock clock)
    {
        this.queryExecutor = queryExecutor;
        this.clock = clock;
    }

    static readonly string CalvaDorNodeTableName = TableName.For<CalvaDorNode>();

    static readonly string CalvaDorNodeStatusTableName = TableName.For<CalvaDorNodeStatus>();

    static readonly string LastSeenAfterParameterName = "lastSeenAfter";

    /// <summary>
    /// Used when the node table has no LastSeen column. It joins node status rows to node rows and
    /// counts a node only if its status is online and its last heartbeat is after the cutoff.
    /// </summary>
    static readonly string QueryAgainstCalvaDorNodeStatusTable =
        $"SELECT Name FROM dbo.[{CalvaDorNodeStatusTableName}] " +
        $"INNER JOIN dbo.[{CalvaDorNodeTableName}]" +
        $"  ON dbo.[{CalvaDorNodeStatusTableName}].[{"CalvaDorNodeId"}] = dbo.[{CalvaDorNodeTableName}].[{"Id"}]" +
        $"WHERE [{"LastSeen"}] > @{LastSeenAfterParameterName}  " +
        $"AND {"IsOnline"} = 1";
    
    /// <summary>
    /// Used when the node table carries LastSeen itself. Unlike the join query it has no
    /// online-flag condition, so a node counts on its heartbeat time alone.
    /// </summary>
    static readonly string QueryAgainstCalvaDorNodeTable =
        $"SELECT Name FROM dbo.[{CalvaDorNodeTableName}] " +
        $"WHERE [LastSeen] > @{LastSeenAfterParameterName}";

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var licenseLimit = resultBuilder.EffectiveLicenseKey.NodeLimit;
        var (usage, nodeNames) = GetUsage(queryExecutor, clock);

        // The checks run in this order and the first match wins. One licensed node with one active
        // node adds nothing to the builder at all.
        if (licenseLimit.LicensedLimit == 1 && usage == 1)
        {
            // Standard instances, no license key and trial instances no longer need to know about HA.
            return;
        }
        else if(licenseLimit.IsExceedingEffectiveLimit(usage))
        {
            // This is the only node case that stops activities. The message joins the counted node
            // names so the user can see which machines were counted.
            resultBuilder.AddLimitErrorAndPreventActivities(
                LicenseKey.CoreLicenseFeatureId,
                licenseLimit,
                usage, 
                $"You are exceeding the node limit. Your license allows {licenseLimit.LicenseLimitDescription} active CalvaDor {"node".Plural(licenseLimit.LicensedLimit)}. You currently have {usage} active {$"CalvaDor {"node".Plural(usage)} ({nodeNames.ReadableJoin("and")})."} If you have just renamed your machine this can happen by mistake. Learn more here {OctoLink.Create("TroubleshootingNodeLimitsExceededError")}");
        }
        else if (licenseLimit.IsInLicensedLimitOverrun(usage))
        {
            // Reached only when IsExceedingEffectiveLimit is false. An overrun then gets the same
            // text as the error, but only as a warning, and activities continue.
            resultBuilder.AddLimitWarning(
                LicenseKey.CoreLicenseFeatureId,
                licenseLimit,
                usage, 
                $"You are exceeding the node limit. Your license allows {licenseLimit.LicenseLimitDescription} active CalvaDor {"node".Plural(licenseLimit.LicensedLimit)}. You currently have {usage} active {$"CalvaDor {"node".Plural(usage)} ({nodeNames.ReadableJoin("and")})."} If you have just renamed your machine this can happen by mistake. Learn more here {OctoLink.Create("TroubleshootingNodeLimitsExceededError")}");
        }
        else if (licenseLimit.LicensedLimit > 1 && usage == 1)
        {
            // A multi-node licence running on a single node is told about high availability twice:
            // once as limit info and once as a warning message tagged with the node-limit message
            // policy.
            resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, licenseLimit, usage,
                "Your CalvaDor cluster is only highly available once you have multiple nodes. Please contact us if you would like help getting your CalvaDor cluster configured for high availability.");
            resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId,
                "Your CalvaDor cluster is only highly available once you have multiple nodes. Please contact us if you would like help getting your CalvaDor cluster configured for high availability.",
                messagePolicy: LicenseMessagePolicy.NodeLimitPolicy);
        }
        else if (licenseLimit.IsUnlimited)
        {
            resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, licenseLimit, usage, $"Your CalvaDor cluster is highly available, using {usage} {"node".Plural(usage)}. You can scale as high as you need!");
        }
        else if (usage < licenseLimit.LicensedLimit)
        {
            // Example: a limit of 3 that is not unlimited, with 2 active nodes, lands here and
            // reports 2 of 3 nodes in use.
            resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, licenseLimit, usage, $"Your CalvaDor cluster is highly available, but only using {usage} of its available {licenseLimit.LicenseLimitDescription} {"node".Plural(licenseLimit.LicensedLimit)}. Scaling up will give you better performance!");
        }
        else
        {
            // Reached when nothing above matched and usage is not below the licensed limit, for
            // example 3 active nodes on a limit of 3.
            resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, licenseLimit, usage, "Your CalvaDor cluster is fully loaded and highly available.");
        }
    }

    /// <summary>
    /// A null or unlimited limit returns true without touching the database. Otherwise the
    /// projected usage is tested.
    /// </summary>
    public bool CanSafelyAddNodes(LicenseCheckResultBuilder resultBuilder, int numberOfNodesToAdd)
    {
        var licenseLimit = resultBuilder.EffectiveLicenseKey.NodeLimit;

        // We want to prevent the case where it is possible to exceed the license limit, but still be able to add new node(s)
        // and continue with the process.

        // Always allow when it is unlimited
        if (licenseLimit is null || licenseLimit.IsUnlimited)
            return true;

        // Example: 2 active nodes and numberOfNodesToAdd of 1 give a projected usage of 3, which
        // is then tested against the effective limit.
        var (usageWithNewNodes, _) = GetUsage(queryExecutor, clock, numberOfNodesToAdd);
        return !licenseLimit.IsExceedingEffectiveLimit(usageWithNewNodes);
    }

    /// <summary>
    /// Counts nodes whose last heartbeat is newer than now minus the offline window. The returned
    /// count is the number of rows read plus numberOfNodesToAdd. The list holds only the names
    /// found in the database.
    /// </summary>
    internal static (int Usage, List<string> NodeNames) GetUsage(IRawSqlQueryExecutor queryExecutor, IClock clock, int numberOfNodesToAdd = 0)
    {
        var now = clock.GetUtcTime();
        var minimumTime = now.Subtract(CalvaDorNodeStatus.ServerConsideredOfflineWhenNoHeartbeatReceivedWithin);

        // The column probe runs on every call, so the method works whether LastSeen lives on the
        // node table or only on the status table.
        var query = queryExecutor.ColumnExists(CalvaDorNodeTableName, nameof(CalvaDorNodeStatus.LastSeen))
            ? QueryAgainstCalvaDorNodeTable
            : QueryAgainstCalvaDorNodeStatusTable;

        var names = new List<string>();

        queryExecutor.ExecuteReader(query, reader =>
        {
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
        }, new Dictionary<string, object>
        {
            {LastSeenAfterParameterName, minimumTime}
        });

        return (names.Count + numberOfNodesToAdd, names);
    }
}
