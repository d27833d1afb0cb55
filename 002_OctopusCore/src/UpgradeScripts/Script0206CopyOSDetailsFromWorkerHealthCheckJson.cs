/*
 * Does for the Worker table what the machine variant does for Machine: it lifts operating-system
 * name, shell name and shell version from each worker's stored health-check JSON into that row's
 * dedicated columns. Every worker row is selected and deserialized into the nested classes below.
 * A parameterized UPDATE is run only where Health.OperatingSystemDetails is present. Null fields
 * inside the details are written as "Unknown", so all three columns get a value whenever an update
 * happens.
 */
using System.Collections.Generic;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0206CopyOSDetailsFromWorkerHealthCheckJson : DbCommandExecutorUpgradeScript
    {
        const string WorkerJsonSelectQuery = "SELECT Id, JSON FROM [dbo].[Worker]";

        /// <summary>
        /// Shared static settings, so every worker document is parsed with the same upgrade-script
        /// serializer configuration.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Moving OperatingSystemDetails from health check into Worker");
            commandExecutor.ExecuteReader(
                WorkerJsonSelectQuery,
                reader =>
                {
                    // Reads by position: index 0 is Id and index 1 is JSON, matching the select
                    // list.
                    var worker = (Id: (string)reader[0], Json: (string)reader[1]);
                    log.LogInformation("Processing " + worker.Id);
                    var workerHealth = JsonConvert.DeserializeObject<WorkerHealthWithOperatingSystemDetails>(worker.Json, JsonSettings);
                    // Either a null Health or a null OperatingSystemDetails gives null here, and
                    // that worker row is skipped.
                    var osDetails = workerHealth.Health?.OperatingSystemDetails;
                    if (osDetails != null)
                    {
                        commandExecutor.ExecuteNonQuery(@"UPDATE [dbo].[Worker] SET
    [OperatingSystem] = @OperatingSystem,
    [ShellName] = @ShellName,
    [ShellVersion] = @ShellVersion
WHERE
    [Id] = @Id",
                            new Dictionary<string, object>
                            {
                                {"Id", worker.Id},
                                {"OperatingSystem", ValueOrUnknown(osDetails.Name)},
                                {"ShellName", ValueOrUnknown(osDetails.ShellName)},
                                {"ShellVersion", ValueOrUnknown(osDetails.ShellVersion)}
                            });
                    }
                });
        }

        /// <summary>
        /// Only null becomes "Unknown"; a present ShellVersion such as "5.1" is written unchanged.
        /// </summary>
        string ValueOrUnknown(string? value) => value ?? "Unknown";
        
        /// <summary>
        /// Shapes just enough of the worker JSON to reach Health.OperatingSystemDetails.
        /// </summary>
        class WorkerHealthWithOperatingSystemDetails
        {
            public HealthWithOperatingSystemDetails? Health { get; set; }
        }
        
        class HealthWithOperatingSystemDetails
        {
            public OperatingSystemDetails? OperatingSystemDetails { get; set; }
        }

        class OperatingSystemDetails
        {
            public string? Name { get; set; }
            public string? ShellName { get; set; }
            public string? ShellVersion { get; set; }
        }
    }
}
