/*
 * Sets the Helm client version to V2 on Helm chart upgrade actions in both deployment and runbook
 * processes. For each table, rows whose JSON text contains the quoted action type are parsed into
 * Record. Rows in which no action actually has that ActionType are dropped. Each remaining process
 * is then changed in place and its whole JSON is written back by Id.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0236P5SetHelmVersionOnStep : DbCommandExecutorUpgradeScript
{
    private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    private const string DeploymentProcessTableName = "DeploymentProcess";
    private const string RunbookProcessTableName = "RunbookProcess";

    /// <summary>
    /// The tableName is placed directly into the SQL; only the two constant table names above are
    /// passed in.
    /// </summary>
    private string SelectSql(string tableName) => $"SELECT Id, JSON from [dbo].[{tableName}] WHERE JSON LIKE '%\"Octopus.HelmChartUpgrade\"%'";

    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        UpgradeProcesses(commandExecutor, DeploymentProcessTableName);
        UpgradeProcesses(commandExecutor, RunbookProcessTableName);
    }

    void UpgradeProcesses(IDbCommandExecutor commandExecutor, string tableName)
    {
        commandExecutor.Stream(SelectSql(tableName), record => new Record((string)record["Id"], JsonConvert.DeserializeObject<JObject>((string)record["JSON"], jsonSettings)!))
            .Where(NeedsUpgrading).ToList()
            .ForEach(role => UpgradeProcess(role, commandExecutor, tableName));
    }

    static bool NeedsUpgrading(Record record)
    {
        // The LIKE also matches the string anywhere else in the JSON, for example in a property
        // value, so this exact ActionType check decides which rows are actually changed.
        return record.Actions.Any(IsHelmAction);
    }

    void UpgradeProcess(Record record, IDbCommandExecutor commandExecutor, string tableName)
    {
        // Actions yields the live JObjects inside record.JObject, so setting the property here
        // changes the object that is serialised below. A value already present is overwritten with
        // V2.
        foreach (var action in record.Actions)
        {
            if (IsHelmAction(action))
            {
                ((JObject)action["Properties"]!)["Octopus.Action.Helm.ClientVersion"] = "V2";
            }
        }

        var (query, parameters) = UpdateQuery(record.Id, JsonConvert.SerializeObject(record.JObject, jsonSettings), tableName);
        commandExecutor.ExecuteNonQuery(query, parameters);
    }

    static bool IsHelmAction(JObject action)
    {
        return action["ActionType"]!.Value<string>() == "Octopus.HelmChartUpgrade";
    }

    static (string Query, IDictionary<string, object> UpdateParameters) UpdateQuery(string id, string json, string tableName) =>
        ($"UPDATE [dbo].[{tableName}] SET [JSON] = @json WHERE [Id] = @id",
            new Dictionary<string, object>
            {
                ["json"] = json,
                ["id"] = id
            });

    class Record
    {
        public Record(string id, JObject jObject)
        {
            Id = id;
            JObject = jObject;
        }

        public string Id { get; }
        public JObject JObject { get; }

        /// <summary>
        /// Walks Steps and then each step's Actions, flattening them into one sequence; both must
        /// be present as arrays, and it is evaluated again on every enumeration.
        /// </summary>
        public IEnumerable<JObject> Actions => JObject["Steps"]!
            .Value<JArray>()!.Cast<JToken>()
            .SelectMany(s => s["Actions"]!.Value<JArray>()!)
            .Cast<JObject>();
    }
}
