/*
 * Rebuilds every dashboard configuration with a sequential id and a UserId taken from its old id,
 * then makes each space and user pair unique. Rows are loaded into memory, a key block of the same
 * size is requested, and a UserId column is added with the placeholder default 'Temp' so existing
 * rows satisfy NOT NULL. Copies are inserted with their real user ids. The placeholder rows, the
 * default constraint and the old space index are then dropped.
 */
using System;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0182AddUserIdToDashboardConfiguration : DbCommandUpgradeScript
{
    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        var configurations = commandFactory.Execute(@"SELECT [Id]
                    ,[IncludedEnvironmentIds]
                ,[IncludedProjectIds]
                ,[JSON]
                ,[IncludedTenantTags]
                ,[IncludedTenantIds]
                ,[SpaceId] FROM dbo.DashboardConfiguration").ToArray();

        // Requests one key per existing row, matching the DashboardConfigurations-1 to -N ids
        // assigned below. An empty table asks for a block of zero.
        var batchSize = configurations.Length;
        using (var command = commandFactory())
        {
            command.CommandText = "GetNextKeyBlock";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("collectionName", "DashboardConfiguration"));
            command.Parameters.Add(new SqlParameter("blockSize", batchSize));
            command.ExecuteNonQuery();
        }
        commandFactory.ExecuteNonQuery(@"ALTER TABLE dbo.DashboardConfiguration ADD UserId nvarchar(50) NOT NULL CONSTRAINT [DF_DashboardConfiguration_UserId] DEFAULT (N'Temp')");

        for (var i = 0; i < configurations.Length; i++)
        {
            var config = configurations[i];
            var id = (string)config[0];
            // Everything from the last '-' onward becomes the user suffix, so an old id "x-42"
            // yields "Users-42". An id without '-' gives -1, and the range then throws.
            var trimPoint = id.LastIndexOf('-');
            // Numbering starts at 1, so the third row becomes DashboardConfigurations-3.
            var newId = $"DashboardConfigurations-{i+1}";
            var userId = "Users" + id[trimPoint..];
            commandFactory.ExecuteNonQuery(@"INSERT [dbo].[DashboardConfiguration]
                   (
                    [Id]
                    ,[IncludedEnvironmentIds]
                    ,[IncludedProjectIds]
                    ,[JSON]
                    ,[IncludedTenantTags]
                    ,[IncludedTenantIds]
                    ,[SpaceId]
                    ,[UserId])
                VALUES
                   (@id
                   ,@includedEnvironmentIds
                   ,@includedProjectIds
                   ,@json
                   ,@includedTenantTags
                   ,@includedTenantIds
                   ,@spaceId
                   ,@userId)",
                new SqlParameter("id", newId),
                new SqlParameter("includedEnvironmentIds", config[1]),
                new SqlParameter("includedProjectIds", config[2]),
                new SqlParameter("json", config[3]),
                new SqlParameter("includedTenantTags", config[4]),
                new SqlParameter("includedTenantIds", config[5]),
                new SqlParameter("spaceId", config[6]),
                new SqlParameter("userId", userId)
            );
        }

        // Only the original rows still carry 'Temp', so this removes them and keeps the copies.
        commandFactory.ExecuteNonQuery("DELETE FROM dbo.DashboardConfiguration WHERE UserId = 'Temp'");
        commandFactory.ExecuteNonQuery(@"ALTER TABLE dbo.DashboardConfiguration
	DROP CONSTRAINT DF_DashboardConfiguration_UserId");

        commandFactory.ExecuteNonQuery("DROP INDEX IX_DashboardConfiguration_SpaceId ON dbo.DashboardConfiguration");

        // Creating this index fails if two rows end up with the same SpaceId and UserId.
        commandFactory.ExecuteNonQuery(@"CREATE UNIQUE NONCLUSTERED INDEX IX_DashboardConfiguration_SpaceId_UserId ON dbo.DashboardConfiguration
	(
	SpaceId,
	UserId
	)");
    }
}
