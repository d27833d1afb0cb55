/*
 * Finds the one library variable set whose VariableSetId matches the legacy wildcard and gives it
 * a new VariableSetId with a "variableset-" prefix. It then rewrites every release snapshot
 * reference to the old sets so they point at a single replacement id. Finally it backs up and
 * deletes the old VariableSet rows and inserts freshly built ones. Execute drives the whole
 * sequence: backup table first, then count checks, the library set update, the release scan, and
 * the delete and re-insert. The release scan decides whether one or two VariableSet rows are
 * inserted at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// Repairs a library variable set whose VariableSetId still follows the legacy pattern: it is given a new VariableSetId,
    /// releases that referenced the legacy snapshot are pointed at a replacement snapshot, and the VariableSets are recreated in the expected structure.
    /// The original VariableSets are copied to a backup table before they are deleted; creating that table also stops the script from running twice.
    /// </summary>
    public class Script0129RepairLegacyLibraryVariableSet : DbCommandUpgradeScript
    {
        /// <summary>
        /// Unfiltered, so LoadAndRepairReleases receives every release and must inspect each JSON
        /// document in memory.
        /// </summary>
        private const string SelectReleaseSql = @"SELECT Id, JSON FROM [dbo].[Release]";

        /// <summary>
        /// Shared by release deserialisation and by both serialisations, so documents round-trip
        /// with the same settings they were read with.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // Runs before any check, so the backup table exists before CopyToSafeNetTable inserts
            // into it, even on runs that find nothing to repair.
            CreateSaveUsIfWeMissedSomethingTable(commandFactory);
            // LIKE with a leading and trailing '%' counts every VariableSetId that contains the
            // legacy fragment anywhere.
            var libraryVariableSetCount = CountOfLibraryVariableSets(commandFactory, "%variablesets-libraryvariablesets-legacy-%");

            // With no match the script only logs and returns; apart from the backup table nothing
            // is changed.
            if (libraryVariableSetCount == 0)
            {
                log.LogInformation("RepairLegacyLibraryVariableSet found nothing to repair, all ok.");
                return;
            }

            // Assumption I found no evidence of more than one Legacy set per system
            if (libraryVariableSetCount > 1)
            {
                log.LogInformation("RepairLegacyLibraryVariableSet found data it cannot repair (we are not aware of a case of multiple legacy sets). Please contact support@vendor.example");
                throw new Exception("RepairLegacyLibraryVariableSet found data it cannot repair (we are not aware of a case of multiple legacy sets). Please contact support@vendor.example");
            }

            // Safe to read a single row here because the count above was exactly one.
            var (legacyLibraryVariableSetId, libraryVariableSetName, variableSetId) = GetLegacyLibraryVariableSetDetails(commandFactory, "%variablesets-libraryvariablesets-legacy-%");

            // For a library set id X the new VariableSetId is "variableset-X"; the same string is
            // later used as the Id of the recreated live VariableSet row, so the two stay linked.
            var replacementLibVarSetId = "variableset-" + legacyLibraryVariableSetId;
            log.LogInformation($"Found {libraryVariableSetName} ({legacyLibraryVariableSetId}) with setId: {variableSetId}");
            //Replace the modified LibraryVariableSetId - prefix it with the word variableset then update it

            UpdateLegacyLibraryVariableSet(commandFactory, legacyLibraryVariableSetId, replacementLibVarSetId);

            //LibraryVariableSets themself are named without the $ however releases can also ref the id either with the $ or without the $ sigh we will check for both

            var setsReferringToLegacyLibSet = new HashSet<string> {
                "$variablesets-libraryvariablesets-legacy-snapshot1"
                , "variablesets-libraryvariablesets-legacy-snapshot1",
                "$variablesets-libraryvariablesets-legacy-snapshot1-snapshot-1"
                , "variablesets-libraryvariablesets-legacy-snapshot1-snapshot-1"
            };

            // ToList runs the lazy reader to the end and closes its command before more commands
            // are issued; the list is also used twice below (count and join, then AddRange).
            var existingVariableSetsReferringToLegacyLibSet = FindVariableSets(commandFactory, legacyLibraryVariableSetId).ToList();
            log.LogInformation($"Found {existingVariableSetsReferringToLegacyLibSet.Count} VariableSets: {string.Join(",", existingVariableSetsReferringToLegacyLibSet)}");

            // The single id that every matching release snapshot is rewritten to: the new set id
            // plus a fixed suffix.
            var replacement = replacementLibVarSetId + "-s-1-L3G4C";
            // The hard-coded ids and the ids found in the database are merged; the HashSet drops
            // any duplicates.
            setsReferringToLegacyLibSet.AddRange(existingVariableSetsReferringToLegacyLibSet);
            log.LogInformation($"Will operate on full set {setsReferringToLegacyLibSet.Count} VariableSets: {string.Join(",", setsReferringToLegacyLibSet)}");

            //Look for Releases that reference these VariableSets
            var releaseCount = commandFactory.ExecuteScalar<int>("Select Count(*) from dbo.Release");
            // Only informational; the scan below reads every release regardless of the count.
            log.LogInformation($@"There are {releaseCount} releases to check. {(releaseCount > 100000 ? "This might take a while." : "")}");
            // True when at least one release was rewritten; this decides which VariableSet rows
            // are recreated.
            var anyModified = LoadAndRepairReleases(commandFactory, setsReferringToLegacyLibSet.ToArray(), replacement, log);

            log.LogInformation($"Deleting {existingVariableSetsReferringToLegacyLibSet.Count} VariableSets to before recreating in expected structure");
            // Removes every VariableSet row owned by the legacy library set id, after copying them
            // to the backup table.
            DeleteAnyVariableSetsPointingToLegacy(commandFactory, legacyLibraryVariableSetId);

            // One JSON document is built once and stored in every row inserted below.
            var json = ReCreateLegacyVariableSet();
            if (anyModified)
            {
                // Releases now point at the replacement id, so that snapshot row must exist: the
                // live set goes in at version 2 unfrozen, and the snapshot goes in at version 1
                // frozen.
                CreateVariableSetsAsExepcted(commandFactory, replacementLibVarSetId, legacyLibraryVariableSetId, 2, 0, json);
                CreateVariableSetsAsExepcted(commandFactory, replacement, legacyLibraryVariableSetId, 1, 1, json);
            }
            else
            {
                // No release referenced the old sets, so only the live set is inserted, at version
                // 0 and unfrozen.
                CreateVariableSetsAsExepcted(commandFactory, replacementLibVarSetId, legacyLibraryVariableSetId, 0, 0, json);
            }
        }

        /// <summary>
        /// Builds the JSON of the legacy variable set with its fixed set of variables.
        /// </summary>
        string ReCreateLegacyVariableSet()
        {
            
            // Each declaration maps a legacy variable name to a "#{...}" expression over a current
            // variable name.
            var legacyVariableCollection = new VariableCollection();


            legacyVariableCollection.Add(new VariableDeclaration("OctopusEnvironmentName", PropTok("Octopus.Environment.Name")));
            legacyVariableCollection.Add(new VariableDeclaration("OctopusMachineName", PropTok("Octopus.Machine.Name")));
            legacyVariableCollection.Add(new VariableDeclaration("OctopusReleaseNumber", PropTok("Octopus.Release.Number")));
            legacyVariableCollection.Add(new VariableDeclaration("OctopusPackageName", PropTok("Octopus.Action.Package.NuGetPackageId")));
            legacyVariableCollection.Add(new VariableDeclaration("OctopusPackageVersion", PropTok("Octopus.Action.Package.NuGetPackageVersion")));

            // Traced: Tok gives "#{Octopus.Action.Package.NuGetPackageId}" and
            // "#{Octopus.Action.Package.NuGetPackageVersion}", joined with "." and then wrapped
            // again by PropTok, giving "#{#{...NuGetPackageId}.#{...NuGetPackageVersion}}".
            legacyVariableCollection.Add(new VariableDeclaration("OctopusPackageNameAndVersion", PropTok(Tok("Octopus.Action.Package.NuGetPackageId") + "." + Tok("Octopus.Action.Package.NuGetPackageVersion"))));

            legacyVariableCollection.Add(new VariableDeclaration("OctopusProjectName", PropTok("Octopus.Project.Name")));
            legacyVariableCollection.Add(new VariableDeclaration("OctopusTaskId", PropTok("Octopus.Task.Id")));

            legacyVariableCollection.Add(new VariableDeclaration("OctopusProjectWebLink", PropTok("Octopus.Web.ProjectLink")));
            legacyVariableCollection.Add(new VariableDeclaration("OctopusReleaseWebLink", PropTok("Octopus.Web.ReleaseLink")));

            //This is set to just the link, which probably should not work.
            legacyVariableCollection.Add(new VariableDeclaration("OctopusWebSiteName", PropTok("Octopus.Web.ProjectLink")));

            //This is set to DeploymentLink, which is just another IWebItemLink.
            legacyVariableCollection.Add(new VariableDeclaration("BraleLormentWebLink", PropTok("Octopus.Web.DeploymentLink")));

            // An anonymous wrapper so the serialised JSON has a single top-level Variables
            // property.
            var legacyVariableSet = new
            {
                Variables = legacyVariableCollection
            };

            var json = JsonConvert.SerializeObject(legacyVariableSet, jsonSettings);
            return json;
        }

        static PropertyValue PropTok(string variable)
        {
            // Wraps the name in the expression syntax, e.g. "Octopus.Task.Id" becomes
            // "#{Octopus.Task.Id}", and passes false as the PropertyValue's second argument.
            return new PropertyValue("#{" + variable + "}", false);
        }

        /// <summary>
        /// Same wrapping as PropTok but returns a plain string, so several tokens can be
        /// concatenated before the result is wrapped.
        /// </summary>
        static string Tok(string variable)
        {
            return "#{" + variable + "}";
        }

        /// <summary>
        /// Returns the first matching row with its columns read by position in SELECT order: Id,
        /// Name, VariableSetId.
        /// </summary>
        private static (string libVarId, string libVarName, string variableSetId) GetLegacyLibraryVariableSetDetails(Func<IDbCommand> commandFactory, string snapshotIdWildCard)
        {
            using (var findBadSnapshotCommand = commandFactory())
            {
                findBadSnapshotCommand.CommandText = @"Select Id, Name, VariableSetId FROM [dbo].[LibraryVariableSet] WHERE [VariableSetId] like @IdWildcard";
                findBadSnapshotCommand.AddParameter("IdWildcard", snapshotIdWildCard);
                using (var reader = findBadSnapshotCommand.ExecuteReader())
                {
                    // The result of Read is not checked; this relies on Execute calling here only
                    // after the count was one.
                    reader.Read();
                    return (reader.GetString(0), reader.GetString(1), reader.GetString(2));
                }
            }
        }

        private static int CountOfLibraryVariableSets(Func<IDbCommand> commandFactory, string snapshotIdWildCard)
        {
            using (var findBadSnapshotCommand = commandFactory())
            {
                findBadSnapshotCommand.CommandText = @"Select Count(*) FROM [dbo].[LibraryVariableSet] WHERE [VariableSetId] like @IdWildcard";
                findBadSnapshotCommand.AddParameter("IdWildcard", snapshotIdWildCard);
                // Count(*) comes back as an object and is cast to int for the zero and
                // more-than-one checks.
                return (int)findBadSnapshotCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// An iterator: the query only runs when the result is enumerated, and the command and
        /// reader stay open until enumeration finishes or is disposed.
        /// </summary>
        private static IEnumerable<string> FindVariableSets(Func<IDbCommand> commandFactory, string legacyLibraryVariableSetId)
        {
            using (var variableSetQueryCommand = commandFactory())
            {
                variableSetQueryCommand.CommandText = @"Select Id FROM [dbo].[VariableSet] WHERE [OwnerId] = @OwnerId";
                variableSetQueryCommand.AddParameter("OwnerId", legacyLibraryVariableSetId);
                using (var reader = variableSetQueryCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
            }
        }

        private static void UpdateLegacyLibraryVariableSet(Func<IDbCommand> commandFactory, string legacyLibraryVariableSetId, string replacementLibVarSetId)
        {
            using (var updateSnapshotCommand = commandFactory())
            {
                // Matches on the primary Id, so only the legacy library set row changes.
                updateSnapshotCommand.CommandText = @"UPDATE [dbo].[LibraryVariableSet] SET [VariableSetId] = @ReplacementLibVarSetId WHERE [Id] = @Id";
                updateSnapshotCommand.AddParameter("Id", legacyLibraryVariableSetId);
                updateSnapshotCommand.AddParameter("ReplacementLibVarSetId", replacementLibVarSetId);
                updateSnapshotCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one VariableSet row; the caller picks Version and IsFrozen, with IsFrozen passed
        /// as 0 or 1 into a bit column.
        /// </summary>
        private static void CreateVariableSetsAsExepcted(Func<IDbCommand> commandFactory, string id, string ownerId, int version, int isFrozen, string json)
        {
            using var insertVariableSetCommand = commandFactory();
            insertVariableSetCommand.CommandText = @"INSERT INTO [dbo].[VariableSet] ([Id], [OwnerId], [Version], [IsFrozen], [JSON]) VALUES ( @Id, @OwnerId, @Version, @IsFrozen, @JSON ) ";
            insertVariableSetCommand.AddParameter("Id", id);
            insertVariableSetCommand.AddParameter("OwnerId", ownerId);
            insertVariableSetCommand.AddParameter("Version", version);
            insertVariableSetCommand.AddParameter("IsFrozen", isFrozen);
            insertVariableSetCommand.AddParameter("JSON", json);
            insertVariableSetCommand.ExecuteNonQuery();
        }

        private void CreateSaveUsIfWeMissedSomethingTable(Func<IDbCommand> commandFactory)
        {
            using var createSaveUsTable = commandFactory();
            // The columns mirror VariableSet, including RelatedDocumentIds, so CopyToSafeNetTable
            // can copy rows one to one with INSERT ... SELECT.
            createSaveUsTable.CommandText =
                "CREATE TABLE [dbo].[Script0129RepairLegacyLibraryVariableSet] ( [Id] [nvarchar](150) NOT NULL,\t[OwnerId] [nvarchar](150) NOT NULL,\t[Version] [int] NOT NULL,\t[IsFrozen] [bit] NOT NULL,\t[JSON] [nvarchar](max) NOT NULL,\t[RelatedDocumentIds] [nvarchar](max) NULL )";
            createSaveUsTable.ExecuteNonQuery();
        }

        private static void DeleteAnyVariableSetsPointingToLegacy(Func<IDbCommand> commandFactory, string ownerId)
        {
            // The copy must happen before the delete so the rows can still be recovered from the
            // backup table.
            var copiedCount = CopyToSafeNetTable(commandFactory, ownerId);

            using var deleteVariableSetCommand = commandFactory();
            deleteVariableSetCommand.CommandText = @"DELETE FROM [dbo].[VariableSet] WHERE OwnerId = @OwnerId ";
            deleteVariableSetCommand.AddParameter("OwnerId", ownerId);
            var deletedCount = deleteVariableSetCommand.ExecuteNonQuery();
            // The delete uses the same OwnerId filter as the copy, so the two counts should be
            // equal; if they differ, an exception stops the script.
            if (copiedCount != deletedCount)
            {
                throw new Exception("While attempting to delete VariableSets as part of Script0129RepairLegacyLibraryVariableSet something very unexpected happened, exiting to prevent data loss please contact support@vendor.example with this message");
            }
        }

        private static int CopyToSafeNetTable(Func<IDbCommand> commandFactory, string ownerId)
        {
            using var copyToSafeTable = commandFactory();
            copyToSafeTable.CommandText =
                @"INSERT INTO [dbo].[Script0129RepairLegacyLibraryVariableSet] ([Id], [OwnerId], [Version], [IsFrozen], [JSON], [RelatedDocumentIds]) SELECT [Id], [OwnerId], [Version], [IsFrozen], [JSON], [RelatedDocumentIds] FROM [dbo].[VariableSet] WHERE [OwnerId] = @OwnerId";
            copyToSafeTable.AddParameter("OwnerId", ownerId);
            // Returns the rows affected by the INSERT ... SELECT, which is the number of rows
            // backed up.
            return copyToSafeTable.ExecuteNonQuery();
        }

        // Deal with Releases
        bool LoadAndRepairReleases(Func<IDbCommand> commandFactory, string[] setIdsToReplace, string replacement, IUpgradeLog log)
        {
            // Set once and never reset, so a single matching release is enough to make it true.
            var anyModified = false;
            //Load ALL Releases as we cannot search the database for set VariableSetSnapshotId
            foreach (var values in commandFactory.Execute(SelectReleaseSql))
            {
                var id = (string)values[0];
                // Deserialised as dynamic so LibraryVariableSetSnapshots can be walked and edited
                // without a typed release model.
                dynamic json = JsonConvert.DeserializeObject((string)values[1], jsonSettings);

                // The check runs first so releases without a match are never rewritten or written
                // back.
                if (ContainsLibraryVariableSet(json, setIdsToReplace))
                {
                    anyModified = true;
                    string newJson = ChangeLibraryVariableSetId(id, json, setIdsToReplace, replacement, log);
                    //update release
                    commandFactory.UpdateJson("Release", id, newJson);
                }
            }
            return anyModified;
        }

        /// <summary>
        /// The outer loop is over candidate ids and the inner loop over the release's snapshots; it
        /// returns at the first match. Null snapshots and snapshots without a VariableSetSnapshotId
        /// are skipped.
        /// </summary>
        static bool ContainsLibraryVariableSet(dynamic json, string[] setIdsToReplace)
        {
            foreach (var id in setIdsToReplace)
            {
                foreach (var snapshot in json.LibraryVariableSetSnapshots)
                {
                    // Value unwraps the JSON token, so the comparison is between strings.
                    if (snapshot != null && snapshot.VariableSetSnapshotId != null && snapshot.VariableSetSnapshotId.Value.Equals(id))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Every snapshot that matches any candidate id is rewritten, and a log line is written for
        /// each one.
        /// </summary>
        private string ChangeLibraryVariableSetId(string id, dynamic json, string[] setIdsToReplace, string replacement, IUpgradeLog log)
        {
            foreach (var setIdToReplace in setIdsToReplace)
            {
                foreach (var snapshot in json.LibraryVariableSetSnapshots)
                {
                    if (snapshot != null && snapshot.VariableSetSnapshotId != null && snapshot.VariableSetSnapshotId.Value.Equals(setIdToReplace))
                    {
                        log.LogInformation("Release " + id + " was referencing legacy snapshot, modifying it");
                        // Assigning through Value changes the token in the parsed document itself,
                        // so the serialisation below includes the new id.
                        snapshot.VariableSetSnapshotId.Value = replacement;
                    }
                }
            }
            // Serialises the whole document again with the shared settings, not only the changed
            // snapshots.
            return JsonConvert.SerializeObject(json, jsonSettings);
        }
    }

}
