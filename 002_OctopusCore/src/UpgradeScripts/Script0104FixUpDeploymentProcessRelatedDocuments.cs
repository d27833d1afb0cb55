/*
 * Rebuilds the pipe-delimited RelatedDocumentIds column of each DeploymentProcess row from the IDs
 * its JSON steps reference. Execute counts the rows for progress logging, then goes through them
 * all and asks PopulateRelatedDocuments for a merged ID set. It writes the row back only when that
 * set grew. The two helpers convert between the "|a|b|" column text and a HashSet.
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
using Octopus.Variables.Special;

namespace Octopus.Core.UpgradeScripts;

public class Script0104FixUpDeploymentProcessRelatedDocuments : DbCommandUpgradeScript
{
    static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Performing data upgrade required for issue https://issues.example/issues/4183 and https://issues.example/issues/4185");
        // The total is used only for the slow-run warning and the "Processed n of total" messages.
        var deploymentProcessCount = commandFactory.ExecuteScalar<int>("SELECT count(*) FROM DeploymentProcess");
        if (deploymentProcessCount > 1000)
            log.LogInformation("You have many projects and releases, this may take some time");

        var count = 0;
        var rows = commandFactory.Execute("SELECT Id, RelatedDocumentIds, JSON, IsFrozen FROM DeploymentProcess");

        foreach (var row in rows)
        {
            count++;
            var id = (string)row[0];
            // A null result means no new IDs were found, so no UPDATE is issued for this row.
            var updated = PopulateRelatedDocuments(row);
            if (updated != null)
            {
                using var cmd = commandFactory();
                cmd.CommandText = "UPDATE [dbo].[DeploymentProcess] SET RelatedDocumentIds=@RelatedDocumentIds WHERE Id=@Id";
                cmd.AddParameter("Id", id);
                cmd.AddParameter("RelatedDocumentIds", UnParseReferenceCollectionColumn(updated));
                cmd.ExecuteNonQuery();
            }

            if (count % 100 == 0)
                log.LogInformation($"Processed {count} of {deploymentProcessCount}");
        }
    }

    /// <summary>
    /// Expects row columns in the SELECT's order: Id, RelatedDocumentIds, JSON, IsFrozen. The
    /// method only adds IDs, so a changed count means new IDs. For example, "|A|" plus an action
    /// environment B gives {A, B}, the count goes from 1 to 2, and the set is returned.
    /// </summary>
    internal static HashSet<string>? PopulateRelatedDocuments(IReadOnlyList<object> row)
    {
        var existing = ParseReferenceCollectionColumn(row[1] as string);
        var variable = existing.Count;
        var isFrozen = (bool)row[3];

        dynamic json = JsonConvert.DeserializeObject((string)row[2], JsonSettings)!;

        foreach (var s in json.Steps ?? Array.Empty<object>())
        {
            foreach (var a in s.Actions ?? Array.Empty<object>())
            {
                // The template ID is added even for disabled actions in frozen processes.
                var item = (string?)a.Properties?[SpecialVariables.Action.Template.Id];
                if (item != null) existing.Add(item);
                var disabled = (bool?)a.IsDisabled;
                // Scoping IDs are skipped only when the action is disabled and the process is
                // frozen. A missing IsDisabled counts as enabled.
                if (!(disabled == true && isFrozen))
                {
                    foreach (var x in a.Environments ?? Array.Empty<object>())
                        existing.Add((string)x);
                    foreach (var x in a.ExcludedEnvironments ?? Array.Empty<object>())
                        existing.Add((string)x);
                    foreach (var x in a.Channels ?? Array.Empty<object>())
                        existing.Add((string)x);
                    foreach (var x in a.TenantTags ?? Array.Empty<object>())
                        existing.Add((string)x);
                }
            }
        }

        return existing.Count != variable ? existing : null;
    }

    static HashSet<string> ParseReferenceCollectionColumn(string? value)
    {
        // A null column gives an empty set. The empty segments from the outer pipes are dropped,
        // and duplicates collapse.
        return (value ?? string.Empty).Split(new[] { '|' }).Where(item => !string.IsNullOrWhiteSpace(item)).ToHashSet();
    }

    static string UnParseReferenceCollectionColumn(HashSet<string> collection)
    {
        // An empty set yields "||".
        return $"|{string.Join("|", collection)}|";
    }
}
