using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.Model;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// Adds an OwnerType column to every tenant variable row, filled from the Project or
    /// LibraryVariableSet table that holds its owner id.
    /// </summary>
    public class Script0243AddTenantVariableOwnerType : DbCommandExecutorUpgradeScript
    {
        const string SelectVariableSetQuery = "SELECT Id, OwnerId from [dbo].[TenantVariable]";
        const string SelectPotentialOwnerIdsQuery = @"SELECT Id, 'Project' AS [OwnerType] from [dbo].[Project]
UNION
SELECT Id, 'LibraryVariableSet' AS [OwnerType] from [dbo].[LibraryVariableSet]";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // The column starts nullable so existing rows can be added before each one has a
            // value; it is made NOT NULL only after every row is filled.
            commandExecutor.ExecuteNonQuery("ALTER TABLE [dbo].[TenantVariable] ADD [OwnerType] VARCHAR(20) NULL");

            // Ids are matched case-insensitively, so an owner id differing only in case from a
            // Project or LibraryVariableSet id still resolves.
            var ownersDictionary = commandExecutor.Stream(SelectPotentialOwnerIdsQuery, record => new OwnerRecord(
                    (string)record["Id"],
                    (string)record["OwnerType"])
                ).ToDictionary(k => k.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var tenantVariableSet in commandExecutor.Stream(SelectVariableSetQuery, record => new TenantVariableSetRecord(
                    (string)record["Id"],
                    (string)record["OwnerId"])))
            {
                SetOwnerType(tenantVariableSet, commandExecutor, ownersDictionary, log);
            }

            // Fails if any row was left without an owner type, so this must stay after the loop.
            commandExecutor.ExecuteNonQuery($"ALTER TABLE [dbo].[TenantVariable] ALTER COLUMN [OwnerType] VARCHAR(20) NOT NULL");
        }

        void SetOwnerType(TenantVariableSetRecord tenantVariableSet, IDbCommandExecutor commandExecutor, IReadOnlyDictionary<string, OwnerRecord> owners, IUpgradeLog log)
        {
            var (sql, parameters) = UpdateOwnerTypeQueryBuilder(tenantVariableSet.Id,
                DetermineOwnerType(tenantVariableSet.OwnerId, owners, log, tenantVariableSet.Id));
            commandExecutor.ExecuteNonQuery(sql, parameters);
        }

        
        (string, Dictionary<string, object>) UpdateOwnerTypeQueryBuilder(string id, string ownerType)
        {
            // @formatter:off
            var query = @"UPDATE [dbo].[TenantVariable] SET [OwnerType] = @ownerType WHERE [Id] = @id";
            var parameters = new Dictionary<string, object>
            {
                {"ownerType", ownerType},
                {"id", id}
            };
            return (query, parameters);
            // @formatter:on
        }
        
        /// <summary>
        /// Lookup order: the owner tables first, then the id prefix; an owner that matches neither
        /// throws and stops the upgrade.
        /// </summary>
        static string DetermineOwnerType(string ownerId, IReadOnlyDictionary<string, OwnerRecord> potentialOwners, IUpgradeLog log, string variableSetId)
        {
            // This is a bit weird and would require a cumbersome update process
            // for teams with lots of Tenants and lots of projects or lots of Library Variable sets
            // Most likely this will be a small group of Octopus instances that would be need to be upgraded
            // so we can live with this.
            if (potentialOwners.TryGetValue(ownerId, out var parent))
            {
                return parent.Type;
            }
            
            // This is third fallback because we have faced many upgrade problems with
            // customers with a data integrity problems in their database.
            // Highly unlikely we will need to fallback here, since (based on Octopus version 2021.4)
            // the TenantVariableSet are merged in this TenantVariable table and it hasn't
            // faced any of these issues reported
            log.LogInformation("We found a data consistency issue in the database. The owner " + 
                               $"'{ownerId}' for VariableSet '{variableSetId}' was not found. Falling back to ID parsing.");
            // Prefix match ignores case, so "projects-1" resolves to Project just as "Projects-1"
            // does.
            if (ownerId.StartsWith("Projects-", StringComparison.OrdinalIgnoreCase))
            {
                return "Project";
            }

            if (ownerId.StartsWith("LibraryVariableSets-", StringComparison.OrdinalIgnoreCase))
            {
                return "LibraryVariableSet";
            }

            throw new CantDetermineDocumentTypeFromIdException(ownerId);
        }
        
        class TenantVariableSetRecord
        {
            public TenantVariableSetRecord(string id, string ownerId)
            {
                Id = id;
                OwnerId = ownerId;
            }

            public string Id { get; }
            public string OwnerId { get; }
        }

        class OwnerRecord
        {
            public OwnerRecord(string id, string type)
            {
                Id = id;
                Type = type;
            }

            public string Id { get; }
            public string Type { get; }
        }
    }
}
