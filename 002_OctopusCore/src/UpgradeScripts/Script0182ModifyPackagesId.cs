/*
 * Renumbers every NuGetPackage row to NuGetPackages-1, -2 and so on, then narrows the Id column to
 * varchar(50) under a rebuilt clustered primary key. Each row is copied under its new id and the
 * original is deleted by its old id, one row at a time. The final counter is passed to
 * GetNextKeyBlock as the block size, and an index on PackageId and SpaceId is added.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0182ModifyPackagesId : DbCommandUpgradeScript
{
    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        var data = commandFactory.Execute(@"SELECT [Id]
      ,[PackageId]
      ,[Version]
      ,[VersionMajor]
      ,[VersionMinor]
      ,[VersionBuild]
      ,[VersionRevision]
      ,[VersionSpecial]
      ,[JSON]
      ,[SpaceId]
  FROM [dbo].[NuGetPackage]");

        // Counts rows as they are copied. It is incremented before the insert, so the first row
        // gets NuGetPackages-1, and after three rows i is 3.
        var i = 0;
        foreach (var pkg in data)
        {
            i++;
            // Every column except Id is copied unchanged from the positions selected above.
            commandFactory.ExecuteNonQuery(@"INSERT [dbo].[NuGetPackage]
                   (
                    [Id]
                  ,[PackageId]
                  ,[Version]
                  ,[VersionMajor]
                  ,[VersionMinor]
                  ,[VersionBuild]
                  ,[VersionRevision]
                  ,[VersionSpecial]
                  ,[JSON]
                  ,[SpaceId])
                VALUES
                   (@id
                   ,@packageId
                   ,@version
                   ,@versionMajor
                   ,@versionMinor
                   ,@versionBuild
                   ,@versionRevision
                   ,@versionSpecial
                   ,@json
                   ,@spaceId)",
                new SqlParameter("id", $"NuGetPackages-{i}"),
                new SqlParameter("packageId", pkg[1]),
                new SqlParameter("version", pkg[2]),
                new SqlParameter("versionMajor", pkg[3]),
                new SqlParameter("versionMinor", pkg[4]),
                new SqlParameter("versionBuild", pkg[5]),
                new SqlParameter("versionRevision", pkg[6]),
                new SqlParameter("versionSpecial", pkg[7]),
                new SqlParameter("json", pkg[8]),
                new SqlParameter("spaceId", pkg[9])
            );
            // Deletes by the old Id from column 0, so the copy just inserted under its new id
            // stays.
            commandFactory.ExecuteNonQuery("DELETE FROM dbo.NuGetPackage WHERE Id = @id", new SqlParameter("id", pkg[0]));
        }

        using (var command = commandFactory())
        {
            command.CommandText = "GetNextKeyBlock";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("collectionName", "NuGetPackage"));
            // The block size equals the number of rows copied, so an empty table passes 0.
            command.Parameters.Add(new SqlParameter("blockSize", i));
            command.ExecuteNonQuery();
        }

        // The primary key is dropped first because SQL Server will not alter a column that belongs
        // to it. It is recreated on the altered column right after.
        commandFactory.ExecuteNonQuery("ALTER TABLE dbo.NuGetPackage DROP CONSTRAINT PK_NuGetPackage_Id");
        commandFactory.ExecuteNonQuery("ALTER TABLE NuGetPackage ALTER COLUMN [Id] varchar(50) NOT NULL");
        commandFactory.ExecuteNonQuery(@"ALTER TABLE dbo.NuGetPackage ADD CONSTRAINT
            PK_NuGetPackage_Id PRIMARY KEY CLUSTERED
            (
                Id
            )");

        commandFactory.ExecuteNonQuery(@"CREATE NONCLUSTERED INDEX IX_NuGetPackage_PackageId_SpaceId ON dbo.NuGetPackage
            (
            PackageId,
            SpaceId
            )");
    }
}
