/*
 * Moves artifacts whose ServerTaskId matches no ServerTask row into a backup table. The orphan ids
 * are found first, and the backup table is created on every run. Only when orphans exist does one
 * INSERT ... SELECT copy them and a DELETE with the same filter remove them.
 */
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0187ArchiveOrphanedArtifacts : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Scanning for artifacts that related to server tasks that don't exist anymore");
        
        var orphanedArtifacts = FindOrphanedArtifacts(commandExecutor);
        
        // The table is created before the empty check, so it exists after the upgrade even when
        // nothing is moved.
        CreateBackupTable(commandExecutor);
        
        if (!orphanedArtifacts.Any())
        {
            log.LogInformation("No orphans found, continuing upgrade.");
            return;
        }

        log.LogInformation($"{orphanedArtifacts.Count} orphans found, moving these to a backup table called [dbo].[Script0187OrphanedArtifacts]. Please wait.");
        
        MoveArtifacts(commandExecutor, log);
    }

    static void MoveArtifacts(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        // The INSERT names no columns, so this select list must keep the backup table's column
        // order. DataVersion is converted to varbinary to fit the backup's varbinary(20) column.
        var affected = commandExecutor.ExecuteNonQuery(@"INSERT INTO [dbo].[Script0187OrphanedArtifacts]
				  SELECT
				  a.[Id]
				  ,a.[Filename]
				  ,a.[Created]
				  ,a.[ProjectId]
				  ,a.[EnvironmentId]
				  ,a.[JSON]
				  ,a.[TenantId]
				  ,CONVERT(varbinary, a.[DataVersion]) as DataVersion
				  ,a.[ServerTaskId]
				  ,a.[RelatedDocumentIds]
				  ,a.[SpaceId]
				  FROM [dbo].[Artifact] a
				  WHERE not a.[ServerTaskId] in (
						SELECT s.Id FROM [dbo].[ServerTask] s
				  )");
        
        log.LogInformation($"Archived {affected} artifacts, removing these orphans from the Artifacts table.");
        
        // Repeats the copy's filter, so the deleted rows are the ones just archived.
        commandExecutor.ExecuteNonQuery(@"DELETE FROM [dbo].[Artifact]
				  WHERE not ServerTaskId in (
					SELECT s.Id FROM [dbo].[ServerTask] s
				  )");
        
        log.LogInformation("Move completed.");
    }

    static void CreateBackupTable(IDbCommandExecutor commandExecutor)
    {
        commandExecutor.ExecuteNonQuery(@"CREATE TABLE [dbo].[Script0187OrphanedArtifacts]
                (
					[Id] [nvarchar](50) NOT NULL,
					[Filename] [nvarchar](200) NOT NULL,
					[Created] [datetimeoffset](7) NOT NULL,
					[ProjectId] [nvarchar](50) NULL,
					[EnvironmentId] [nvarchar](50) NULL,
					[JSON] [nvarchar](max) NOT NULL,
					[TenantId] [nvarchar](50) NULL,
					[DataVersion] [varbinary](20) NOT NULL,
					[ServerTaskId] [nvarchar](50) NULL,
					[RelatedDocumentIds] [nvarchar](max) NULL,
					[SpaceId] [nvarchar](50) NOT NULL
                )");
    }

    static List<string> FindOrphanedArtifacts(IDbCommandExecutor commandExecutor)
    {
        // A NULL ServerTaskId makes NOT IN evaluate to unknown, so such artifacts are never
        // counted, copied or deleted.
        var sql = @"SELECT a.Id
					FROM [dbo].[Artifact] a
					WHERE not a.[ServerTaskId] in (
						SELECT s.Id FROM [dbo].[ServerTask] s
					)";

        return commandExecutor.Stream(sql, dataReader => (string)dataReader["Id"]).ToList();
    }
}
