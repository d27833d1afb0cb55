/*
 * Adds a WorkerPoolType column to the WorkerPool table and sets it to "StaticWorkerPool" for each
 * existing pool, both in the new column and inside the row's JSON. The column is first added as
 * nullable, and every row is updated while the reader walks the table. Only then is the column
 * made NOT NULL, because existing rows would have no value for a NOT NULL column added up front.
 */
using System;
using System.Collections.Generic;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0195SetWorkerPoolType : DbCommandExecutorUpgradeScript
{
    JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
    const string SelectAllWorkerPools = "SELECT Id, JSON FROM [dbo].[WorkerPool]";

    const string UpdateQuery = "UPDATE [dbo].[WorkerPool] SET [WorkerPoolType] = @poolType, [JSON] = @json WHERE [Id] = @id";

    const string AddColumnQuery = "ALTER TABLE [dbo].[WorkerPool] ADD [WorkerPoolType] NVARCHAR(50)";

    const string SetConstraint = "ALTER TABLE [dbo].[WorkerPool] ALTER COLUMN[WorkerPoolType] NVARCHAR(50) NOT NULL";

    const string WorkerPoolType = "StaticWorkerPool";

    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Adding Pool Type to Worker Pools");

        commandExecutor.ExecuteNonQuery(AddColumnQuery);
        commandExecutor.ExecuteReader(SelectAllWorkerPools, reader =>
        {
            var id = (string)reader[0];
            var json = reader[1];
            var jsonObject = JsonConvert.DeserializeObject<WorkerPoolJson>((string)json, jsonSettings);

            // The same constant goes into the JSON and the column parameter, so both agree for
            // every migrated row.
            jsonObject.WorkerPoolType = WorkerPoolType;

            commandExecutor.ExecuteNonQuery(UpdateQuery, new Dictionary<string, object> { { "id", id }, { "json", JsonConvert.SerializeObject(jsonObject, jsonSettings) }, { "poolType", WorkerPoolType } });
        });

        commandExecutor.ExecuteNonQuery(SetConstraint);
    }

    class WorkerPoolJson
    {
        public string Description { get; set; }
        public string WorkerPoolType { get; set; }
    }
}
