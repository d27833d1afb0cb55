/*
 * Adds an OwnerType column to VariableSet and fills it for every row with the type of the record
 * its OwnerId points to. Execute first adds the column as nullable. It then builds a
 * case-insensitive lookup from every Project, LibraryVariableSet, Deployment and RunbookRun Id to
 * its type name. Next it streams each variable set and updates its OwnerType through SetOwnerType,
 * DetermineOwnerType and PrepareUpdateQuery. The column is made NOT NULL only after all rows have
 * been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.Model;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0219AddVariableSetOwnerType : DbCommandExecutorUpgradeScript
    {
        const string SelectVariableSetQuery = "SELECT Id, OwnerId from [dbo].[VariableSet]";

        /// <summary>
        /// Each branch tags its Ids with the type name that is later stored; the longest,
        /// LibraryVariableSet, is 18 characters and fits VARCHAR(20).
        /// </summary>
        const string SelectPotentialOwnerIdsQuery = @"SELECT Id, 'Project' AS [OwnerType] from [dbo].[Project]
UNION
SELECT Id, 'LibraryVariableSet' AS [OwnerType] from [dbo].[LibraryVariableSet]
UNION
SELECT Id, 'Deployment' AS [OwnerType] from [dbo].[Deployment]
UNION
SELECT Id, 'RunbookRun' AS [OwnerType] from [dbo].[RunbookRun]";
        
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // Added as NULL so existing rows are accepted before any value is written.
            commandExecutor.ExecuteNonQuery("ALTER TABLE [dbo].[VariableSet] ADD [OwnerType] VARCHAR(20) NULL");
            
            // Keys compare ignoring case; an Id that appeared in two of the four tables would make
            // ToDictionary throw.
            var potentialOwners = commandExecutor.Stream(SelectPotentialOwnerIdsQuery, record => new OwnerRecord(
                (string)record["Id"], 
                (string)record["OwnerType"]
            )).ToDictionary(k => k.Id, StringComparer.OrdinalIgnoreCase);

            // Each variable set is updated as it is streamed, one UPDATE per row.
            foreach (var variableSet in commandExecutor.Stream(SelectVariableSetQuery, record => new VariableSetRecord(
                         (string)record["Id"],
                         (string)record["OwnerId"])))
            {
                SetOwnerType(variableSet, commandExecutor, potentialOwners, log);
            }
            
            // Succeeds only once every row has a value; a single row left NULL makes this ALTER
            // fail.
            commandExecutor.ExecuteNonQuery("ALTER TABLE [dbo].[VariableSet] ALTER COLUMN [OwnerType] VARCHAR(20) NOT NULL");
        }

        void SetOwnerType(VariableSetRecord variableSet, IDbCommandExecutor commandExecutor,
            IReadOnlyDictionary<string, OwnerRecord> owners, IUpgradeLog log)
        {
            // The owner type is worked out first and then bound into the UPDATE for this variable
            // set's Id.
            var (sql, parameters) = PrepareUpdateQuery(id: variableSet.Id, ownerType: DetermineOwnerType(variableSet.OwnerId, owners, log, variableSet.Id));

            commandExecutor.ExecuteNonQuery(sql, parameters);
        }

        internal static (string query, IDictionary<string,object> parameters) PrepareUpdateQuery(string id, string ownerType) => 
            ("UPDATE [dbo].[VariableSet] SET [OwnerType] = @ownerType WHERE [Id] = @id", new Dictionary<string, object> { { "ownerType", ownerType }, { "id", id } });

        static string DetermineOwnerType(string ownerId, IReadOnlyDictionary<string, OwnerRecord> potentialOwners,
            IUpgradeLog log, string variableSetId)
        {
            // The database lookup decides whenever the owner exists; prefix parsing below is used
            // only when it does not.
            if (potentialOwners.TryGetValue(ownerId, out var owner))
            {
                return owner.Type;
            }

            // Prefix checks ignore case, so a missing owner "projects-12" still yields "Project".
            log.LogInformation($"We found a data consistency issue in the database. The owner '{ownerId}' for VariableSet '{variableSetId}' was not found. Falling back to ID parsing.");
            
            //we haven't found it in the database; resort to the old way if this isn't possible, the upgrade script will throw.
            if(ownerId.StartsWith("Projects-", StringComparison.OrdinalIgnoreCase))
                return "Project";
            
            if(ownerId.StartsWith("LibraryVariableSets-", StringComparison.OrdinalIgnoreCase))
                return "LibraryVariableSet";
            
            if(ownerId.StartsWith("Deployments-", StringComparison.OrdinalIgnoreCase))
                return "Deployment";
            
            if(ownerId.StartsWith("RunbookRuns-", StringComparison.OrdinalIgnoreCase))
                return "RunbookRun";
            
            // Reached for an Id with none of the four prefixes, such as "Tenants-1"; the exception
            // leaves Execute before the column is made NOT NULL.
            throw new CantDetermineDocumentTypeFromIdException(ownerId);
        }

        /// <summary>
        /// One streamed VariableSet row: its Id and the OwnerId that DetermineOwnerType resolves.
        /// </summary>
        class VariableSetRecord
        {
            public VariableSetRecord(string id, string ownerId)
            {
                Id = id;
                OwnerId = ownerId;
            }

            public string Id { get; }
            public string OwnerId { get; }
        }

        /// <summary>
        /// One entry of the owner lookup: an Id and the type name the union query tagged it with.
        /// </summary>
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
