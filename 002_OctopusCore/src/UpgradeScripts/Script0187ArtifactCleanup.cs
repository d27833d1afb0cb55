/*
 * Stops the upgrade with an exception that lists every artifact whose ServerTaskId matches no
 * Deploy or AdhocScript server task. When none match, it changes nothing.
 */
using System;
using System.Linq;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0187ArtifactCleanup : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        // Artifacts with a NULL ServerTaskId are not matched by NOT IN.
        var sql = @"SELECT a.Id FROM [dbo].[Artifact] a WHERE not a.ServerTaskId in (SELECT s.Id FROM [dbo].[ServerTask] s WHERE s.Name IN ('Deploy', 'AdhocScript'))";

        var affectedArtifacts = commandExecutor.Stream(sql, dataReader => (string)dataReader["Id"]).ToList();
        if (affectedArtifacts.Any())
        {
            throw new Exception("Found incorrectly associated artifacts: " + string.Join(",",affectedArtifacts ) + ". Please contact support@vendor.example for assistance with this issue.");
        }
    }
}
