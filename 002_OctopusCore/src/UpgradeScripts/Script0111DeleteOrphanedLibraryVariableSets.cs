/*
 * Deletes frozen library variable set snapshots that nothing references. Execute collects frozen
 * VariableSet ids owned by library variable sets and drops those that are still current for a
 * Variables library set. It then pages through every release in Id order and removes any snapshot
 * id a release lists. Whatever remains is deleted in groups of 100; if paging empties the list
 * early, it returns and deletes nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0111DeleteOrphanedLibraryVariableSets : DbCommandUpgradeScript
    {
        public override void Execute(Func<IDbCommand> commandFactory, DbUp.Engine.Output.IUpgradeLog log)
        {
            log.LogInformation("Deleting orphaned library variable set snapshots.");
            // CHARINDEX(...) = 1 keeps only owners whose id starts with 'LibraryVariableSets-'.
            var snapshotIdsToDelete = commandFactory.Execute("Select Id From dbo.VariableSet Where IsFrozen = 1 AND CHARINDEX('LibraryVariableSets-', OwnerId) = 1")
                .Select(row => (string)row[0])
                .ToArray();

            var ids = commandFactory.Execute("Select VariableSetId From dbo.LibraryVariableSet Where ContentType = 'Variables'")
                .Select(row => (string)row[0])
                .ToArray();

            // Except also removes duplicate ids from the candidate list.
            snapshotIdsToDelete = snapshotIdsToDelete.Except(ids).ToArray();

            var releasesCount = commandFactory.ExecuteScalar<int>("Select Count(*) from dbo.Release");
            log.LogInformation(
                $"There are {releasesCount} releases to check. " +
                (releasesCount > 100000
                    ? "This might take a while."
                    : ""));

            var batchSize = 5000;
            // The page count is fixed from the count taken above, e.g. 12,000 releases give 3
            // pages of up to 5000.
            var batches = CalculateNumberOfBatches(releasesCount, batchSize);
            // Keyset cursor: each page selects Ids greater than this one, compared as strings in
            // the database's collation. The order is therefore lexical (Releases-10 before
            // Releases-9), but it stays consistent from page to page.
            var lastProcessedReleaseId = "Releases-0";
            for (int i = 0; i < batches; i++)
            {
                snapshotIdsToDelete = FilterOutSnapshotIdsInUse(GetReleaseJSONs(commandFactory, batchSize, ref lastProcessedReleaseId), snapshotIdsToDelete);
                log.LogInformation($"Processed batch #{i + 1} out of {batches}");
                if (snapshotIdsToDelete.Length == 0)
                {
                    return;
                }
            }

            log.LogInformation($"Found {snapshotIdsToDelete.Length} orphaned library variables set snapshots which will be now deleted.");
            var deletedBatch = CalculateNumberOfBatches(snapshotIdsToDelete.Length, batchSize: 100); //hard coded batch size due to max query nbr of parameters

            for (int i = 0; i < deletedBatch; i++)
            {
                // Ids are joined with '|', lowercased and sent as one parameter that
                // fnSplitReferenceCollectionAsTable splits; 250 ids give groups of 100, 100 and
                // 50.
                var ids2Delete = string.Join("|", snapshotIdsToDelete.Skip(i * 100).Take(100)).ToLower();
                using (var command = commandFactory())
                {
                    command.CommandText = "Delete from dbo.VariableSet Where Id IN (SELECT Value FROM [fnSplitReferenceCollectionAsTable](@Ids))";
                    var idsParameter = command.CreateParameter();
                    idsParameter.ParameterName = "Ids";
                    idsParameter.Value = ids2Delete;
                    command.Parameters.Add(idsParameter);
                    command.ExecuteNonQuery();
                }
                log.LogInformation($"Deleted batch #{i + 1} out of {deletedBatch}");
            }
        }

        /// <summary>
        /// Ceiling division: 10,001 with batch size 5000 gives 2, and 2 × 5000 ≠ 10,001, so the
        /// result is 3; a count of 0 gives 0, so no loop runs.
        /// </summary>
        static int CalculateNumberOfBatches(int count, int batchSize)
        {
            var batches = count / batchSize;
            batches = (batches*batchSize == count ? batches : batches + 1);

            return batches;
        }

        /// <summary>
        /// Removes from the candidates every snapshot id referenced by the given release JSON
        /// documents.
        /// </summary>
        public static string[] FilterOutSnapshotIdsInUse(string[] jsons, string[] snapshotIdsToDelete)
        {
            var idsInUse = GetVariableSetSnapshotIdsUsedByExistingReleases(jsons);

            return snapshotIdsToDelete.Except(idsInUse).ToArray();
        }

        /// <summary>
        /// Reads the next page of up to batchSize releases after lastProcessedReleaseId, returns
        /// their JSON and advances the cursor through the ref parameter.
        /// </summary>
        string[] GetReleaseJSONs(Func<IDbCommand> commandFactory, int batchSize, ref string lastProcessedReleaseId)
        {
            var batch = new List<object[]>();
            using (var command = commandFactory())
            {
                command.CommandText = $"Select Top {batchSize} Id, JSON from dbo.Release Where Id > @LastProcessedReleaseId Order By Id Asc";
                var lastIdParameter = command.CreateParameter();
                lastIdParameter.ParameterName = "LastProcessedReleaseId";
                lastIdParameter.Value = lastProcessedReleaseId;
                command.Parameters.Add(lastIdParameter);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        batch.Add(new[] { reader.GetValue(0), reader.GetValue(1) });
                    }
                }
            }

            // Last() requires at least one row; the cursor moves to the highest Id read, so the
            // next call resumes after it.
            lastProcessedReleaseId = (string) batch.Last()[0];
            return batch.Select(row => (string) row[1]).ToArray();
        }

        /// <summary>
        /// Each release is parsed with JObject.Parse. Releases without LibraryVariableSetSnapshots,
        /// non-array values, non-object entries and non-string VariableSetSnapshotId values are
        /// skipped rather than failing.
        /// </summary>
        static string[] GetVariableSetSnapshotIdsUsedByExistingReleases(string[] jsons)
        {
            return jsons
                .Select(JObject.Parse)
                .Select(release => release.Property("LibraryVariableSetSnapshots"))
                .Where(property => property != null)
                .Select(snapshotsProperty => snapshotsProperty.Value as JArray)
                .Where(array => array != null)
                .SelectMany(snapshots => snapshots
                    .Select(snapshot => snapshot as JObject)
                    .Where(@object => @object != null)
                    .Select(snapshot => snapshot.Property("VariableSetSnapshotId"))
                    .Where(property => property != null && property.Value != null && property.Value.Type == JTokenType.String)
                    .Select(property => property.Value.Value<string>()))
                .WhereNotNull()
                .Distinct()
                .ToArray();
        }
    }
}
