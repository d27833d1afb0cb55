/*
 * Deletes BuildInformation rows whose Version cannot be parsed as a semantic version. All Id and
 * Version pairs are read into a list first. Each version is then tried with
 * SemVerFactory.TryCreateVersion. Every row that yields null is logged and removed by its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0215FixBadVersionInBuildInformation : DbCommandExecutorUpgradeScript
    {
        const string SelectBuildInfoVersionsSql = "SELECT Id, Version from [dbo].[BuildInformation]";
        const string DeleteBuildInfoSql = "DELETE FROM [dbo].[BuildInformation] WHERE [Id] = @id";
        
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToList finishes reading every row before any delete is issued.
            var buildInfoVersions = commandExecutor.Stream(SelectBuildInfoVersionsSql, 
                record => new
                {
                    id = (string)record["Id"],
                    version = (string)record["Version"],
            })
                .ToList();

            foreach (var buildInfoVersion in buildInfoVersions)
            {
                // A null result means the parser rejected the string; rows with parsable versions
                // stay in place.
                if (Octopus.Versioning.Semver.SemVerFactory.TryCreateVersion(buildInfoVersion.version) == null)
                {
                    log.LogInformation($"BuildInformation for Id '{buildInfoVersion.id}' has an invalid Version '{buildInfoVersion.version}'. Deleting.");
                    
                    commandExecutor.ExecuteNonQuery(DeleteBuildInfoSql, new Dictionary<string, object> 
                        { { "id", buildInfoVersion.id } });
                }
            }
        }
    }
}
