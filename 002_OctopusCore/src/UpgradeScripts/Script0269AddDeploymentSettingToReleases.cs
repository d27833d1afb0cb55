/*
 * Copies each project's DeploymentSettings JSON into that project's release rows. It loads all
 * settings into a dictionary keyed by project ID, then runs one update per project and logs
 * progress as it goes.
 */
using System.Collections.Generic;
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0269AddDeploymentSettingToReleases : DbCommandExecutorUpgradeScript
{
    const string DeploymentSettingsSelectQuery = "SELECT ProjectId, JSON from [dbo].[DeploymentSettings]";
        
    /// <summary>
    /// JSON_QUERY makes JSON_MODIFY store the settings as a JSON object rather than as an escaped
    /// string.
    /// </summary>
    const string ReleasesUpdateQuery =
        """
        UPDATE [dbo].[Release]
           SET [JSON] = JSON_MODIFY([JSON], '$.DeploymentSettings', JSON_QUERY(@deploymentSettingsJson))
           WHERE [ProjectId] = @projectId
           AND JSON_VALUE([JSON], '$.DeploymentSettings') IS NULL
        """;
        
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Performing migration of data for splitting deployment settings into releases");

        // Releases are counted only to decide whether to warn about a long run; the count does not
        // limit the work.
        var releaseCountResult = commandExecutor.ExecuteScalar<int>("SELECT count(*) FROM Release");

        if (releaseCountResult > 5000)
        {
            log.LogInformation("You have many releases, this may take some time");
        }
            
        var settingsPerProjectId = new Dictionary<string, string>();
        commandExecutor.ExecuteReader(DeploymentSettingsSelectQuery, r =>
        {
            while (r.Read())
            {
                var projectId = r.GetString(0);
                var deploymentSettingsJson = r.GetString(1);

                // Dictionary.Add throws if two settings rows share a ProjectId.
                settingsPerProjectId.Add(projectId, deploymentSettingsJson);
            }
        });

        int processed = 0;
            
        foreach (var (projectId, deploymentSettingsJson) in settingsPerProjectId)
        {
            processed++;
            var parameters = new Dictionary<string, object>
            {
                { "projectId", projectId },
                { "deploymentSettingsJson", deploymentSettingsJson },
            };

            commandExecutor.ExecuteNonQuery(ReleasesUpdateQuery, parameters);

            // Progress counts projects, not releases. For example, 250 projects log at 100 and 200
            // only.
            if (processed % 100 == 0)
            {
                log.LogInformation($"Processed {processed} of {settingsPerProjectId.Count}");
            }
        }
    }
}
