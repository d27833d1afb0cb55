/*
 * Copies operating-system and shell details out of the health check stored in each Machine row's
 * JSON and into that row's OperatingSystem, ShellName and ShellVersion columns. Execute reads
 * every machine with one select and deserializes each JSON document into the small nested classes
 * below. It then issues one parameterized UPDATE for each machine whose health check carries OS
 * details. Machines without those details are left untouched. Any single field that is absent
 * within present details is written as "Unknown".
 */
using System.Collections.Generic;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0204CopyOSDetailsFromHealthCheckJson : DbCommandExecutorUpgradeScript
    {
        const string MachineJsonSelectQuery = "SELECT Id, JSON FROM [dbo].[Machine]";
        
        /// <summary>
        /// One settings instance serves every row, so all machine JSON is read with the
        /// upgrade-script serializer settings.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Moving OperatingSystemDetails from health check into Machine");
            commandExecutor.ExecuteReader(
                MachineJsonSelectQuery,
                reader =>
                {
                    // Column 0 is Id and column 1 is JSON, in the order the select query lists
                    // them.
                    var machine = (Id: (string)reader[0], Json: (string)reader[1]);
                    log.LogInformation("Processing " + machine.Id);
                    var machineHealth = JsonConvert.DeserializeObject<MachineHealthWithOperatingSystemDetails>(machine.Json, JsonSettings);
                    // The null-conditional covers a missing Health object; a missing Health or a
                    // missing OperatingSystemDetails both lead to no update.
                    var osDetails = machineHealth.Health?.OperatingSystemDetails;
                    if (osDetails != null)
                    {
                        commandExecutor.ExecuteNonQuery(@"UPDATE [dbo].[Machine] SET
    [OperatingSystem] = @OperatingSystem,
    [ShellName] = @ShellName,
    [ShellVersion] = @ShellVersion
WHERE
    [Id] = @Id",
                            new Dictionary<string, object>
                            {
                                {"Id", machine.Id},
                                {"OperatingSystem", ValueOrUnknown(osDetails.Name)},
                                {"ShellName", ValueOrUnknown(osDetails.ShellName)},
                                {"ShellVersion", ValueOrUnknown(osDetails.ShellVersion)}
                            });
                    }
                });
        }

        /// <summary>
        /// Replaces only null, so details with Name "Windows" and no ShellName write
        /// OperatingSystem "Windows" and ShellName "Unknown".
        /// </summary>
        string ValueOrUnknown(string? value) => value ?? "Unknown";
        
        /// <summary>
        /// Models only the Health.OperatingSystemDetails path of the machine JSON, which is all
        /// this script reads.
        /// </summary>
        class MachineHealthWithOperatingSystemDetails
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
