/*
 * Deletes frozen variable sets that no release refers to, in two phases. The library phase takes
 * frozen sets owned by "LibraryVariableSets-" ids and drops the live variable sets of
 * Variables-type library sets. It then pages through release JSON in id order and drops every id
 * still listed under LibraryVariableSetSnapshots. The project phase takes frozen sets owned by
 * "Projects-" ids and drops those named in the Release.ProjectVariableSetSnapshotId column. In
 * both phases, the remaining ids are deleted from VariableSet and RelatedDocument in groups of
 * 100.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

// We need to delete spurious/orphanded variable set snapshots and the best way to do this is to delete the snapshots which are not referenced by any release
public class Script0118DeleteOrphanedVariableSetSnapshots : DbCommandUpgradeScript
{
    /// <summary>
    /// Number of ids packed into one pipe-joined string per DELETE statement.
    /// </summary>
    const int DeleteBatchSize = 100;
    /// <summary>
    /// Number of release rows read per page while checking which library snapshots are still in
    /// use.
    /// </summary>
    const int releaseBatchSize = 5000;

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        // Migrate Library Variables sets
        MigrateLibraryVariableSets(commandFactory, log);

        // Migrate Project Variable Sets
        MigrateProjectVariableSets(commandFactory, log);
    }

    private static string[] GetLibraryVariableSetIdsToDelete(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        // CHARINDEX(...) = 1 means OwnerId starts with the prefix, which limits this to
        // library-owned snapshots.
        var allSnapshotIds = commandFactory
            .Execute("Select Id From dbo.VariableSet Where IsFrozen = 1 AND CHARINDEX('LibraryVariableSets-', OwnerId) = 1")
            .Select(row => (string)row[0]).ToArray();

        var variablesLibrarySetIds = commandFactory
            .Execute("Select VariableSetId From dbo.LibraryVariableSet Where ContentType = 'Variables'")
            .Select(row => (string)row[0]).ToArray();
        // Except also removes duplicate ids, using the default case-sensitive string comparison.
        var allSnapshotsWhichAreNotLibraryVariableSets = allSnapshotIds.Except(variablesLibrarySetIds).ToArray();

        var releaseCount = commandFactory.ExecuteScalar<int>("Select Count(*) from dbo.Release");

        log.LogInformation($"There are {releaseCount} releases to check. " + (releaseCount > 100000 ? "This might take a while." : ""));
        // For example, 12001 releases in pages of 5000 give 3 pages.
        var numberOfBatches = CalculateNumberOfBatches(releaseCount, releaseBatchSize);

        // The cursor is compared with Id > as a string, matching the ORDER BY Id in
        // GetReleaseJSONs. Paging therefore follows the database's string order of ids rather than
        // numeric order.
        var lastProcessedReleaseId = "Releases-0";
        for(var i = 0; i < numberOfBatches; i++)
        {
            // The approach here is to retrieve batches of release json, from the first one to the last one
            // And see which of the orphaned snapshots are still used by some release
            var toStillDelete = GetReleaseJSONs(commandFactory, releaseBatchSize, ref lastProcessedReleaseId);
            // Each page can only shrink the candidate list. After the last page, what remains is
            // referenced by none of the releases read.
            allSnapshotsWhichAreNotLibraryVariableSets = FilterOutSnapshotIdsInUse(toStillDelete, allSnapshotsWhichAreNotLibraryVariableSets);
            log.LogInformation($"Processed releases batch #{i + 1} out of {numberOfBatches}");
        }

        return allSnapshotsWhichAreNotLibraryVariableSets;
    }

    private static void MigrateLibraryVariableSets(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Deleting orphaned library variable set snapshots.");

        var orphandedIds = GetLibraryVariableSetIdsToDelete(commandFactory, log);

        if (!orphandedIds.Any())
        {
            log.LogInformation("No orphaned library variable set snapshots were found");
            return;
        }

        log.LogInformation($"Found {orphandedIds.Length} orphaned library variables set snapshots which will be now deleted.");

        var deleteBatches = CalculateNumberOfBatches(orphandedIds.Length, DeleteBatchSize);
        for (var i = 0; i < deleteBatches; i++)
        {
            // Batch i takes ids i*100 up to i*100+99. For example, 250 ids give groups of 100, 100
            // and 50, each joined as "a|b|c" and lowercased before being sent.
            var inInString = string.Join("|", orphandedIds.Skip(i * DeleteBatchSize).Take(DeleteBatchSize)).ToLower();
            // The same id string is used for both tables, so each batch deletes the VariableSet
            // row and its RelatedDocument rows together.
            commandFactory
                .ExecuteNonQuery("Delete from dbo.VariableSet Where Id IN (SELECT Value FROM [fnSplitReferenceCollectionAsTable](@Ids))", CreateParameter(commandFactory, "Ids", inInString));
            log.LogInformation($"Deleted from VariableSet batch #{i + 1} out of {deleteBatches}");

            commandFactory
                .ExecuteNonQuery("Delete from dbo.RelatedDocument Where Id IN (SELECT Value FROM [fnSplitReferenceCollectionAsTable](@Ids))", CreateParameter(commandFactory, "Ids", inInString));
            log.LogInformation($"Deleted from RelatedDocument batch #{i + 1} out of {deleteBatches}");
        }
    }

    private static void MigrateProjectVariableSets(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Phase 2, looking for orphaned project variables set snapshots");
        var variableSetSnapshotIds = commandFactory
            .Execute("Select Id From dbo.VariableSet Where IsFrozen = 1 AND CHARINDEX('Projects-', OwnerId) = 1")
            .Select(row => (string)row[0]).ToArray();

        // Project snapshots are matched against a column on Release, so no JSON is parsed in this
        // phase.
        var projectVariableSetSnapshotIds = commandFactory
            .Execute("Select ProjectVariableSetSnapshotId from dbo.Release")
            .Select(row => (string)row[0]).ToArray();

        variableSetSnapshotIds = variableSetSnapshotIds.Except(projectVariableSetSnapshotIds).ToArray();

        if (!variableSetSnapshotIds.Any())
        {
            log.LogInformation("No orphaned project variable snapshots were found");
            return;
        }

        log.LogInformation($"Found {variableSetSnapshotIds.Length} orphaned project variables set snapshots which will be now deleted.");

        var deleteBatches = CalculateNumberOfBatches(variableSetSnapshotIds.Length, DeleteBatchSize);
        for (var i = 0; i < deleteBatches; i++)
        {
            var inInString = string.Join("|", variableSetSnapshotIds.Skip(i * DeleteBatchSize).Take(DeleteBatchSize)).ToLower();
            commandFactory
                .ExecuteNonQuery("Delete from dbo.VariableSet Where Id IN (SELECT Value FROM [fnSplitReferenceCollectionAsTable](@Ids))", CreateParameter(commandFactory, "Ids", inInString));
            log.LogInformation($"Deleted VariableSet batch #{i + 1} out of {deleteBatches}");

            commandFactory
                .ExecuteNonQuery("Delete from dbo.RelatedDocument Where Id IN (SELECT Value FROM [fnSplitReferenceCollectionAsTable](@Ids))", CreateParameter(commandFactory, "Ids", inInString));
            log.LogInformation($"Deleted RelatedDocument batch #{i + 1} out of {deleteBatches}");
        }
    }

    /// <summary>
    /// The parameter is created from a short-lived command that is disposed on return. Callers then
    /// add it to their own command's Parameters.
    /// </summary>
    private static IDbDataParameter CreateParameter(Func<IDbCommand> commandFactory, string name, string value)
    {
        using var command = commandFactory();
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        return parameter;
    }

    /// <summary>
    /// Ceiling division: 250 and 100 give 2, and because 2*100 is not 250 the result is 3. Exactly
    /// 200 gives 2, and 0 gives 0.
    /// </summary>
    private static int CalculateNumberOfBatches(int count, int batchSize)
    {
        var number = count / batchSize;
        number = (number * batchSize == count) ? number : number + 1;
        return number;
    }

    public static string[] FilterOutSnapshotIdsInUse(string[] jsons, string[] snapshotIdsToDelete)
    {
        // Gather the snapshots used by Releases
        var snapshotIdsUsedByReleases = GetVariableSetSnapshotIdsUsedByExistingReleases(jsons);

        return snapshotIdsToDelete.Except(snapshotIdsUsedByReleases).ToArray();
    }

    /// <summary>
    /// Keyset paging: reads up to batchSize rows with Id greater than the cursor, in ascending Id
    /// order. It then moves the cursor to the last Id read, so the next call continues from there.
    /// </summary>
    private static string[] GetReleaseJSONs(Func<IDbCommand> commandFactory, int batchSize, ref string lastProcessedReleaseId)
    {
        var ids = new List<string>();
        var jsons = new List<string>();
        using (var command = commandFactory())
        {
            // Only the integer batch size is interpolated into the SQL. The cursor value goes in
            // as a parameter.
            command.CommandText = $"Select Top {batchSize} Id, JSON from dbo.Release Where Id > @LastProcessedReleaseId Order By Id Asc";
            command.Parameters.Add(CreateParameter(commandFactory, "LastProcessedReleaseId", lastProcessedReleaseId));
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetString(0));
                    jsons.Add(reader.GetString(1));
                }
            }
        }

        lastProcessedReleaseId = ids.Last();
        return jsons.ToArray();
    }

    /// <summary>
    /// Releases without LibraryVariableSetSnapshots, or where it is not an array, are skipped.
    /// Entries that are not objects, or whose VariableSetSnapshotId is missing or not a string, are
    /// also ignored. The ids are de-duplicated across all releases in the page.
    /// </summary>
    private static string[] GetVariableSetSnapshotIdsUsedByExistingReleases(string[] jsons)
    {
        return jsons
            .Select(JObject.Parse)
            .Select(release => release.Property("LibraryVariableSetSnapshots"))
            .Where(property => property != null)
            .Select(snapshotsProperty => snapshotsProperty?.Value as JArray)
            .Where(array => array != null)
            .SelectMany(snapshots =>
            {
                return snapshots.Select(snapshot => snapshot as JObject)
                    .Where(@object => @object != null)
                    .Select(snapshot => snapshot.Property("VariableSetSnapshotId"))
                    .Where(property => property?.Value != null && property.Value.Type == JTokenType.String)
                    .Select(property => (string)property.Value);
            })
            .WhereNotNull()
            .Distinct()
            .ToArray();
    }
}
