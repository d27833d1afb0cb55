/*
 * Upgrade script that rescans every DeploymentProcess row and extends its pipe-delimited
 * RelatedDocumentIds column with ids referenced from the process JSON. Execute streams each row to
 * PopulateRelatedDocuments, which parses the stored column into a set, walks the JSON's steps and
 * actions, and adds template, worker pool, team, environment, channel and tenant tag ids. Only
 * rows whose set grew are written back.
 */
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Variables.Special;

namespace Octopus.Core.UpgradeScripts;

public class Script0127FixUpDeploymentProcessRelatedDocuments : DbCommandUpgradeScript
{
    /// <summary>
    /// Static, so the settings are built once and shared by every row's deserialization.
    /// </summary>
    static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
    
    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        // The total is used only in progress log messages.
        var totalCount = commandFactory.ExecuteScalar<int>("SELECT count(*) FROM DeploymentProcess");
        
        if (totalCount > 1000)
        {
            log.LogInformation("You have many projects and releases, this may take some time");
        }
        
        var count = 0;
        // Columns are read by position (0 Id, 1 RelatedDocumentIds, 2 JSON, 3 IsFrozen), and
        // PopulateRelatedDocuments relies on this order.
        foreach (var row in commandFactory.Execute("SELECT Id, RelatedDocumentIds, JSON, IsFrozen FROM DeploymentProcess"))
        {
            count++;
            var id = (string)row[0];
            
            var populatedRelatedDocument = PopulateRelatedDocuments(row);
            
            if (populatedRelatedDocument is not null)
            {
                // Each update gets its own command from the factory, disposed when the if block
                // ends.
                using var updateCommand = commandFactory();
                updateCommand.CommandText = @"UPDATE [dbo].[DeploymentProcess] SET RelatedDocumentIds=@RelatedDocumentIds WHERE Id=@Id";
                updateCommand.AddParameter("Id", id);
                updateCommand.AddParameter("RelatedDocumentIds", UnParseReferenceCollectionColumn(populatedRelatedDocument));

                updateCommand.ExecuteNonQuery();
            }
            
            // Progress is logged every 100 rows, so 250 rows log at 100 and 200 only.
            if (count % 100 == 0)
            {
                log.LogInformation($"Processed {count} of {totalCount}");
            }
        }
    }
    
    /// <summary>
    /// Returns null when no new id was added. Because the result is a set, ids already in the
    /// column leave Count unchanged, so an up-to-date row is not rewritten.
    /// </summary>
    internal static HashSet<string>? PopulateRelatedDocuments(IReadOnlyList<object> row)
    {
        // Empty fallback for the ?? operands, so a missing Steps, Actions or list property
        // iterates nothing instead of failing.
        dynamic d = Array.Empty<object>();
        var relatedDocumentIds = ParseReferenceCollectionColumn(row[1] as string);
        var original = relatedDocumentIds.Count;
        var deploymentIsFrozen = (bool)row[3];
        var deserialized = JsonConvert.DeserializeObject((string)row[2], JsonSettings);
        dynamic? deployment = deserialized;

        foreach (var step in deployment.Steps ?? d)
        {
            foreach (var action in step.Actions ?? d)
            {
                var stepTemplateId = (string?)action.Properties?[SpecialVariables.Action.Template.Id];

                if (stepTemplateId != null)
                {
                    relatedDocumentIds.Add(stepTemplateId);
                }

                if (action.WorkerPoolId != null)
                {
                    relatedDocumentIds.Add((string)action.WorkerPoolId);
                }

                // Each team property holds a comma-separated list of ids.
                PopulateTeams((string?)action.Properties?[SpecialVariables.Action.Manual.ResponsibleTeamIds], relatedDocumentIds);
                PopulateTeams((string?)action.Properties?[SpecialVariables.Action.Email.ToTeamIds], relatedDocumentIds);
                PopulateTeams((string?)action.Properties?[SpecialVariables.Action.Email.CCTeamIds], relatedDocumentIds);
                PopulateTeams((string?)action.Properties?[SpecialVariables.Action.Email.BccTeamIds], relatedDocumentIds);

                // While IsDisabled is a shared property between step and action, we currently only use it to check whether the action is disabled. If we later
                // start using it for eg the step, we will need to verify that the correct value is being cached in the index. See the logic in StepIndexer
                // for the step disabled value.
                if ((bool?)action.IsDisabled == true && deploymentIsFrozen)
                {
                    // We don't want a disabled action to prevent a feed from being deleted
                    continue;
                }

                // Lists below are skipped for a disabled action in a frozen process, while its
                // template, worker pool and team ids above are still added.
                foreach (string environment in action.Environments ?? d)
                {
                    relatedDocumentIds.Add(environment);
                }

                foreach (string excludedEnvironment in action.ExcludedEnvironments ?? d)
                {
                    relatedDocumentIds.Add(excludedEnvironment);
                }

                foreach (string channel in action.Channels ?? d)
                {
                    relatedDocumentIds.Add(channel);
                }

                foreach (string tag in action.TenantTags ?? d)
                {
                    relatedDocumentIds.Add(tag);
                }
            }
        }

        // Comparing against the starting count detects whether any id was added.
        return relatedDocumentIds.Count != original ? relatedDocumentIds : null;
    }
    
    static void PopulateTeams(string? value, HashSet<string> relatedDocuments)
    {
        if (string.IsNullOrEmpty(value))
            return;

        // For example, "Teams-1, Teams-2" splits into two entries, and the trim below yields
        // "Teams-1" and "Teams-2".
        var teamIds = value?.Split(','); // can't use SpecialVariables.Action.Manual.ResponsibleTeamIdsSeparator because of versioned upgrade scripts 
        foreach (string id in teamIds!)
        {
            relatedDocuments.Add(id.Trim()); // trim handles a user typing in a space
        }
    }
    
    static HashSet<string> ParseReferenceCollectionColumn(string? value)
    {
        // For example, "|A|B|" splits into "", "A", "B", ""; blank entries are dropped, giving {A,
        // B}. A null value gives an empty set.
        return (value ?? string.Empty).Split('|').Where(item => !string.IsNullOrWhiteSpace(item)).ToHashSet();
    }
        
    static string UnParseReferenceCollectionColumn(HashSet<string> collection)
    {
        // For example, {A, B} becomes "|A|B|", the same format ParseReferenceCollectionColumn
        // reads; id order follows the set's enumeration.
        return "|" + string.Join("|", collection) + "|";
    }
}
