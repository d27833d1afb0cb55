/*
 * Moves deployment-related settings out of each project's JSON into a new DeploymentSettings row.
 * Every project is read, and for each one the script queues an insert of the extracted settings
 * and an update of the project JSON with those keys removed. The queue runs only after the reader
 * callback returns, and the project rows are changed in place, so the keys are gone from each
 * project once the script has run.
 */
using System.Collections.Generic;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0268MigrateProjectSettingsToDeploymentSettings : DbCommandExecutorUpgradeScript
{
    const string SelectQuery = "SELECT Id, SpaceId, JSON from [dbo].[Project]";
        
    const string InsertQuery = @"INSERT INTO [dbo].[DeploymentSettings]
           ([Id], [ProjectId], [SpaceId], [JSON])
     VALUES
           (
            @id,
            @projectId,
            @spaceId,
            @json
           )";
        
    const string UpdateQuery =
        @"UPDATE [dbo].[Project]
   SET [JSON] = @json
   WHERE [Id] = @projectId";
        
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        // Pairs of insert and update, queued in project order, with each insert ahead of its
        // project's update.
        List<(string Query, IDictionary<string, object> Parameters)> actions = new();
        commandExecutor.ExecuteReader(SelectQuery, r =>
        {
            while (r.Read())
            {
                var projectId = r.GetString(0);
                var spaceId = r.GetString(1);

                var json = JObject.Parse(r.GetString(2));

                // The settings ID is built from the project ID; for example, Projects-12 gives
                // deploymentsettings-Projects-12.
                var newDeploymentSettingsParameters = new Dictionary<string, object>
                {
                    { "id", $"deploymentsettings-{projectId}" },
                    { "projectId", projectId },
                    { "spaceId", spaceId },
                    { "json", CreateJsonForDeploymentSettings(json).ToString() }
                };
                actions.Add((Query: InsertQuery, newDeploymentSettingsParameters));

                var updateProjectParameters = new Dictionary<string, object>
                {
                    { "projectId", projectId },
                    { "json", CreateJsonForProject(json).ToString() }
                };

                actions.Add((Query: UpdateQuery, updateProjectParameters));
            }
        });

        foreach (var action in actions)
        {
            // Actually do the inserts / updates here (we're currently iterating over the db reader)
            commandExecutor.ExecuteNonQuery(action.Query, action.Parameters);
        }
    }

    /// <summary>
    /// Copies six keys and renames ProjectConnectivityPolicy to ConnectivityPolicy. Keys missing
    /// from the project come out null, except DefaultGuidedFailureMode, which falls back to
    /// EnvironmentDefault when it is missing or null.
    /// </summary>
    internal JObject CreateJsonForDeploymentSettings(JObject json) =>
        new()
        {
            { "VersioningStrategy", json["VersioningStrategy"]?.Value<JObject>() },
            { "ConnectivityPolicy", json["ProjectConnectivityPolicy"]?.Value<JObject>() },
            { "ReleaseNotesTemplate", json["ReleaseNotesTemplate"]?.Value<string>() },
            { "DefaultToSkipIfAlreadyInstalled", json["DefaultToSkipIfAlreadyInstalled"]?.Value<bool>() },
            { "DeploymentChangesTemplate", json["DeploymentChangesTemplate"]?.Value<string>() },
            { "DefaultGuidedFailureMode", json["DefaultGuidedFailureMode"]?.Value<string>() ?? "EnvironmentDefault" },
        };

    internal JObject CreateJsonForProject(JObject json)
    {
        // Works on a deep copy, so the parsed project JSON passed in stays unchanged. Removing a
        // key that is absent has no effect.
        var updatedJson = new JObject(json);
        updatedJson.Remove("VersioningStrategy");
        updatedJson.Remove("ProjectConnectivityPolicy");
        updatedJson.Remove("ReleaseNotesTemplate");
        updatedJson.Remove("DefaultToSkipIfAlreadyInstalled");
        updatedJson.Remove("DeploymentChangesTemplate");
        updatedJson.Remove("DefaultGuidedFailureMode");
        return updatedJson;
    }
}
