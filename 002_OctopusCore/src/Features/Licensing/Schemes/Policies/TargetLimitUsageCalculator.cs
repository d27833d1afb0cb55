/*
 * Counts deployment targets toward a license target limit by running raw SQL against the
 * deployment target table. GetUsage normalises the limit's target types and checks whether the
 * license hash and target type columns exist, remembering each once it is found. It then picks one
 * of four count queries from those two facts and adds any targets about to be created. The four
 * usage queries leave out disabled targets unless the limit counts them, and they drop the types
 * in UnlimitedTargetTypes. GetSpaceMachinesCount gives a per-space breakdown of targets that have
 * a license hash. The two column flags are shared state guarded by one lock.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class TargetLimitUsageCalculator
{
    readonly IRawSqlQueryExecutor rawSqlQueryExecutor;

    static readonly string TableName = Persistence.TableName.For<DeploymentTarget>();
    /// <summary>
    /// RemoveUnlimitedTargetTypes strips these target type ids from every usage type filter; the
    /// two queries that read JSON also exclude the cloud region type in their WHERE clause.
    /// </summary>
    static readonly string[] UnlimitedTargetTypes = {CloudRegionEndpoint.CloudRegionDeploymentTargetType.Id};
    /// <summary>
    /// Guards the two column flags so that concurrent GetUsage calls read and update them
    /// consistently.
    /// </summary>
    readonly object gate;
    /// <summary>
    /// These flags are sticky: once a ColumnExists check returns true it is never repeated, while a
    /// false result is checked again on every call.
    /// </summary>
    bool licenseHashColumnWasFound;
    bool deploymentTargetTypeColumnWasFound;

    public TargetLimitUsageCalculator(IRawSqlQueryExecutor rawSqlQueryExecutor)
    {
        this.rawSqlQueryExecutor = rawSqlQueryExecutor;
        gate = new object();
    }
    /// <summary>
    /// Returns the current count plus numberOfTargetsToAdd, so a caller can model usage after
    /// adding targets; for example, 7 counted with 2 to add gives 9.
    /// </summary>
    public int GetUsage(TargetsLicenseLimit targetsLicenseLimit, int numberOfTargetsToAdd = 0)
    {
        // Blank entries are dropped and the rest are trimmed, so [" A ", "", "B"] becomes ["A",
        // "B"]; an empty array means no type filter is added later.
        var targetTypes = targetsLicenseLimit.TargetTypes.Any()
            ? targetsLicenseLimit.TargetTypes
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .ToArray()
            : Array.Empty<string>();
        var countDisabled = targetsLicenseLimit.CountDisabled;

        bool columnsExist;
        lock (gate)
        {
            // The || short-circuit skips the database round trip once the column has been seen.
            licenseHashColumnWasFound = licenseHashColumnWasFound
                                        || rawSqlQueryExecutor.ColumnExists(
                                            TableName,
                                            DeploymentTargetMap.LicenseHashColumnName);
            columnsExist = licenseHashColumnWasFound;
        }

        bool columnTargetTypeExists;
        lock (gate)
        {
            deploymentTargetTypeColumnWasFound = deploymentTargetTypeColumnWasFound
                                                 || rawSqlQueryExecutor.ColumnExists(
                                                     TableName,
                                                     DeploymentTargetMap.DeploymentTargetTypeColumnName);
            columnTargetTypeExists = deploymentTargetTypeColumnWasFound;
        }

        // With both columns present, distinct license hashes are counted and filtered on the type
        // column.
        if (columnsExist && columnTargetTypeExists)
        {
            return FastQueryUsingLicenseHashCount_Post_2019_10(rawSqlQueryExecutor, targetTypes, countDisabled) + numberOfTargetsToAdd;
        }

        // With a license hash column but no type column, the count is the same, but types are
        // matched inside the JSON text.
        if (columnsExist && !columnTargetTypeExists)
        {
            return SlowQueryUsingLicenseHashCount_Post_2019_10(rawSqlQueryExecutor, targetTypes, countDisabled) + numberOfTargetsToAdd;
        }

        // With no license hash column, JSON rows filtered on the type column are read and counted
        // from the records.
        if (columnTargetTypeExists)
        {
            return FastQueryUsingDeploymentTargetTypeColumn_Post_2018_6(rawSqlQueryExecutor, targetTypes, countDisabled) + numberOfTargetsToAdd;
        }

        // With neither column present, filtering and counting rely entirely on the JSON text.
        return SlowQueryUsingJsonColumn_Pre_2018_6(rawSqlQueryExecutor, targetTypes, countDisabled) + numberOfTargetsToAdd;
    }

    /// <summary>
    /// Gets the count of machines (DeploymentTargets) per Space that participate in licensing  
    /// </summary>
    public Dictionary<string, int> GetSpaceMachinesCount(SpaceId[] spaceIds, TargetsLicenseLimit targetsLicenseLimit)
    {
        var targetTypes = targetsLicenseLimit.TargetTypes.Any()
            ? targetsLicenseLimit.TargetTypes
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .ToArray()
            : Array.Empty<string>();
        var countDisabled = targetsLicenseLimit.CountDisabled;
        var result = new Dictionary<string, int>();

        // Unlike the usage queries, this one keeps the type list as given and adds no cloud region
        // exclusion, so such targets are counted if they have a license hash.
        var isDisabledSql = countDisabled ? string.Empty : $"[{nameof(DeploymentTarget.IsDisabled)}] = 0 AND ";
        var command = new System.Text.StringBuilder()
                          .Append("SELECT [SpaceId], COUNT(*) AS MachineCount ")
                          .Append($"FROM dbo.[{TableName}] ")
                          .Append($"WHERE {isDisabledSql}[{DeploymentTargetMap.LicenseHashColumnName}] IS NOT NULL");

        // Both helpers append AND clauses, so they must run before GROUP BY; their parameter names
        // use different prefixes, so the merged dictionary has no key clash.
        var parameters = AddSpaceIdParameters(spaceIds, command);
        parameters = parameters.Union(AddTargetTypeParameters(targetTypes, command))
                .ToDictionary(pair => pair.Key, pair => pair.Value);

        command.Append(" GROUP BY [SpaceId]");

        rawSqlQueryExecutor.ExecuteReader(command.ToString(), reader =>
        {
            while (reader.Read())
            {
                var spaceId = reader.GetString(0);
                var machineCount = reader.GetInt32(1);
                // Spaces with no matching targets return no row, so they are missing from the
                // dictionary rather than mapped to 0.
                result[spaceId] = machineCount;
            }
        }, parameters);

        return result;
    }

    /// <summary>
    /// Null or blank ids are skipped before indexing, so names stay contiguous: [null, "Spaces-1"]
    /// gives only spaceId0. With no usable ids no IN clause is added and every space is counted.
    /// </summary>
    static Dictionary<string, object> AddSpaceIdParameters(SpaceId[]? spaceIds, System.Text.StringBuilder command)
    {
        var args = new Dictionary<string, object>();
        if (spaceIds != null && spaceIds.Length > 0)
        {
            var indexedIds = spaceIds
                .Where(id => !string.IsNullOrWhiteSpace(id?.Value))
                .Select((id, index) => new {Index = index, Id = id})
                .ToList();

            foreach (var indexedId in indexedIds)
            {
                var parameterName = $"spaceId{indexedId.Index}";
                args.Add(parameterName, indexedId.Id.Value);
            }

            if (args.Count > 0)
            {
                command.Append($" AND [SpaceId] IN ({string.Join(", ", args.Keys.Select(k => "@" + k))})");
            }
        }

        return args;
    }

    /// <summary>
    /// Counts distinct license hash values, so targets that share a hash count once, and rows
    /// without a hash are left out.
    /// </summary>
    internal static int FastQueryUsingLicenseHashCount_Post_2019_10(IRawSqlQueryExecutor queryExecutor, string[] targetTypes, bool countDisabled = false)
    {
        var isDisabledSql = countDisabled ? string.Empty : $"[{nameof(DeploymentTarget.IsDisabled)}] = 0 AND ";
        var command = new System.Text.StringBuilder($"SELECT COUNT(DISTINCT [{DeploymentTargetMap.LicenseHashColumnName}]) FROM dbo.[{TableName}] WHERE {isDisabledSql}[{DeploymentTargetMap.LicenseHashColumnName}] IS NOT NULL");

        // If removing unlimited types leaves the list empty, no IN clause is added and all types
        // are counted.
        var parameters = AddTargetTypeParameters(RemoveUnlimitedTargetTypes(targetTypes), command);
        return queryExecutor.ExecuteScalar<int>(command.ToString(), parameters);
    }

    internal static int SlowQueryUsingLicenseHashCount_Post_2019_10(IRawSqlQueryExecutor queryExecutor, string[] targetTypes, bool countDisabled = false)
    {
        var isDisabledSql = countDisabled ? string.Empty : $"[{nameof(DeploymentTarget.IsDisabled)}] = 0 AND ";
        // This uses the same base query as the fast variant, but
        // SlowGetTargetCount_JsonColumnTargetType adds the type filter as JSON LIKE clauses.
        var command = new System.Text.StringBuilder($"SELECT COUNT(DISTINCT [{DeploymentTargetMap.LicenseHashColumnName}]) FROM dbo.[{TableName}] WHERE {isDisabledSql}[{DeploymentTargetMap.LicenseHashColumnName}] IS NOT NULL");

        return SlowGetTargetCount_JsonColumnTargetType(RemoveUnlimitedTargetTypes(targetTypes), command, queryExecutor);
    }

    internal static int FastQueryUsingDeploymentTargetTypeColumn_Post_2018_6(IRawSqlQueryExecutor queryExecutor, string[] targetTypes, bool countDisabled = false)
    {
        var isDisabledSql = countDisabled ? string.Empty : $"[{nameof(DeploymentTarget.IsDisabled)}] = 0 AND ";
        // The cloud region id is written into the SQL as a literal, while the caller's types go in
        // as parameters.
        var command = new System.Text.StringBuilder($"SELECT [JSON] FROM dbo.[{TableName}] WHERE {isDisabledSql}[{DeploymentTargetMap.DeploymentTargetTypeColumnName}] != '{CloudRegionEndpoint.CloudRegionDeploymentTargetType.Id}'");
        var parameters = AddTargetTypeParameters(RemoveUnlimitedTargetTypes(targetTypes), command);
        return MachineUsageCalculatorUtilities.CountMachinesBasedOnJSONRecord(queryExecutor, command.ToString(), parameters);
    }

    internal static int SlowQueryUsingJsonColumn_Pre_2018_6(IRawSqlQueryExecutor queryExecutor, string[] targetTypes, bool countDisabled = false)
    {
        var isDisabledSql = countDisabled ? string.Empty : $"[{nameof(DeploymentTarget.IsDisabled)}] = 0 AND ";
        // Without a type column, cloud region targets are excluded by a substring match on their
        // JSON.
        var command = new System.Text.StringBuilder($"SELECT [JSON] FROM dbo.[{TableName}] WHERE {isDisabledSql}NOT [JSON] LIKE '%CloudRegion%'");

        return SlowGetTargetCount_JsonColumnTargetType(RemoveUnlimitedTargetTypes(targetTypes), command, queryExecutor);
    }

    /// <summary>
    /// Except also removes duplicates and uses the default case-sensitive comparison, so ["A", "A",
    /// cloud region id] gives ["A"].
    /// </summary>
    static string[] RemoveUnlimitedTargetTypes(string[] targetTypes)
    {
        if (targetTypes == null) return Array.Empty<string>();
        return targetTypes.Except(UnlimitedTargetTypes).ToArray();
    }

    static string BuildLikeParameter(string parameterName)
    {
        // The type value stays a parameter while SQL concatenation adds the % wildcards, so
        // @targetType0 becomes '%' + @targetType0 + '%'.
        return $"'%' + @{parameterName} + '%'";
    }

    static Dictionary<string, object> AddTargetTypeParameters(string[] targetTypes, System.Text.StringBuilder command)
    {
        var parameters = new Dictionary<string, object>();
        if (targetTypes != null && targetTypes.Any())
        {
            for (int i = 0; i < targetTypes.Length; i++)
            {
                var parameterName = $"targetType{i}";
                parameters.Add(parameterName, targetTypes[i]);
            }

            command.Append($" AND [{DeploymentTargetMap.DeploymentTargetTypeColumnName}] IN ({string.Join(",", parameters.Keys.Select(k => "@" + k))})");
        }

        return parameters;
    }

    static int SlowGetTargetCount_JsonColumnTargetType(
        string[] targetTypes,
        System.Text.StringBuilder command,
        IRawSqlQueryExecutor queryExecutor)
    {
        var parameters = new Dictionary<string, object>();
        // This repeats the removal the callers already did, which is harmless because the removal
        // is idempotent.
        targetTypes = RemoveUnlimitedTargetTypes(targetTypes);

        if (targetTypes.Any())
        {
            var parameterCount = 0;
            // Each call returns the next name and advances the counter, so after the first name
            // parameterCount is 1.
            string ParameterName() => $"targetType{parameterCount++}";

            var name = ParameterName();
            command.Append($" AND ([JSON] LIKE {BuildLikeParameter(name)}");
            parameters.Add(name, targetTypes.First());
            // Skip receives the value 1 here, skipping the type already added; two types give "
            // AND ([JSON] LIKE ...@targetType0... OR [JSON] LIKE ...@targetType1...)".
            foreach (var targetType in targetTypes.Skip(parameterCount))
            {
                name = ParameterName();
                command.Append($" OR [JSON] LIKE {BuildLikeParameter(name)}");
                parameters.Add(name, targetType);
            }
            // The closing bracket keeps the OR group from mixing with the preceding AND
            // conditions.
            command.Append(")");
        }

        return MachineUsageCalculatorUtilities.CountMachinesBasedOnJSONRecord(queryExecutor, command.ToString(), parameters);
    }
}
