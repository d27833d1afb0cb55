/*
 * Creates one default machine policy row and points each existing machine with an SSH or Tentacle
 * endpoint at it. Execute builds the policy JSON from an anonymous object and inserts it under the
 * fixed id MachinePolicies-1. It then calls the GetNextKeyBlock stored procedure for the
 * MachinePolicy collection. Finally it reads every Machine row and passes each to
 * ApplyDefaultMachinePoliciesIfRequired, which checks the endpoint's $type and, on a match, issues
 * an UPDATE of MachinePolicyId. All SQL runs through commands from the supplied factory, with
 * string parameters added by AddParameter.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Policies;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0045AddDefaultMachinePolicyToExistingTentacles : DbCommandUpgradeScript
    {
        /// <summary>
        /// These settings are used both to serialize the new policy and to deserialize each
        /// machine's JSON.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        private const string SelectQuery = "SELECT Id, JSON FROM [dbo].[Machine]";
        private const string InsertQuery = "INSERT INTO [dbo].[MachinePolicy] ([Id], [Name], [IsDefault], [JSON]) VALUES(@Id, @Name, @IsDefault, @JSON);";
        private const string UpdateQuery = "UPDATE [dbo].[Machine] SET MachinePolicyId=@MachinePolicyId WHERE Id=@Id;";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // The same id goes into the policy row and into every matched machine's
            // MachinePolicyId, so the two must stay equal.
            const string machinePolicyId = "MachinePolicies-1";

            const string name = "Default Machine Policy";
            // AddParameter only takes strings, so the flag is sent as the text "1" rather than as
            // a boolean.
            const string isDefault = "1";
            // The health check runs a script every hour, Calamari updates on deployment and
            // Tentacle is never updated; the connectivity and cleanup policies keep their
            // constructors' defaults.
            var jsonString = JsonConvert.SerializeObject(new
            {
                Description = "This policy is automatically applied to machines that are created when no policy is specified.  Any other machine policies will inherit this policy's custom health check scripts unless they specify their own.",
                HealthCheck = new { TentacleHealthCheckPolicy = MachinePolicyTentacle(), SshHealthCheckPolicy = MachinePolicySsh(), HealthCheckInterval = TimeSpan.FromHours(1), HealthCheckType = HealthCheckType.RunScript },
                MachineConnectivityPolicy = new MachineConnectivityPolicy(),
                MachineCleanupPolicy = new MachineCleanupPolicy(),
                MachineUpdatePolicy = new MachineUpdatePolicy { CalamariUpdateBehavior = CalamariUpdateBehavior.UpdateOnDeployment, TentacleUpdateBehavior = TentacleUpdateBehavior.NeverUpdate }
            }, jsonSettings);

            // The policy row is inserted before any machine is updated, so each MachinePolicyId
            // written below names a row that already exists.
            InsertIntoDatabase(commandFactory, machinePolicyId, name, isDefault, jsonString);

            using (var cmd = commandFactory())
            {
                // Requests a block of size 1 in the MachinePolicy collection after the insert;
                // nothing is read back, and the policy id above stays hard-coded.
                cmd.CommandText = "GetNextKeyBlock";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("collectionName", "MachinePolicy"));
                cmd.Parameters.Add(new SqlParameter("blockSize", "1"));

                cmd.ExecuteNonQuery();
            }

            using (var cmd = commandFactory())
            {
                cmd.CommandText = SelectQuery;

                using (var reader = cmd.ExecuteReader())
                {
                    // Each row is handled while this reader is still open, so the per-machine
                    // UPDATE commands run during the read.
                    while (reader.Read())
                        ApplyDefaultMachinePoliciesIfRequired(reader, commandFactory, machinePolicyId, log);
                }
            }
        }

        /// <summary>
        /// Internal rather than private, so it can be called directly with a single record. Column
        /// 0 must hold the machine id and column 1 its JSON, matching the column order of
        /// SelectQuery.
        /// </summary>
        internal void ApplyDefaultMachinePoliciesIfRequired(IDataRecord record, Func<IDbCommand> commandFactory, string tentacleMachinePolicyId, IUpgradeLog log)
        {
            var machineId = record.GetString(0);
            log.LogInformation($"Processing {machineId}");
            dynamic machine = JsonConvert.DeserializeObject(record.GetString(1), jsonSettings);

            // Json.NET's Value<T> reads the endpoint's $type token as a string.
            var typeOfEndpoint = machine.Endpoint.Value<string>("$type") as string;

            // A case-sensitive substring test: any $type containing either name matches, while
            // machines with other endpoint types keep their current MachinePolicyId.
            if (typeOfEndpoint.Contains("SshEndpoint") || typeOfEndpoint.Contains("TentacleEndpoint"))
            {
                UpdateDatabase(commandFactory, machineId, tentacleMachinePolicyId);
            }
        }

        static void InsertIntoDatabase(Func<IDbCommand> commandFactory, string id, string name, string isDefault, string jsonString)
        {
            using (var insertCommand = commandFactory())
            {
                insertCommand.CommandText = InsertQuery;
                AddParameter(insertCommand, "Id", id);
                AddParameter(insertCommand, "Name", name);
                AddParameter(insertCommand, "IsDefault", isDefault);
                AddParameter(insertCommand, "JSON", jsonString);
                insertCommand.ExecuteNonQuery();
            }
        }

        static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string machinePolicyId)
        {
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = UpdateQuery;
                AddParameter(updateCommand, "MachinePolicyId", machinePolicyId);
                AddParameter(updateCommand, "Id", id);
                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The parameter is created through the command itself, so it suits that provider, and is
        /// named without the @ used by the placeholders in the SQL.
        /// </summary>
        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var updateCommandParameter = updateCommand.CreateParameter();
            updateCommandParameter.ParameterName = name;
            updateCommandParameter.Value = value;
            updateCommand.Parameters.Add(updateCommandParameter);
        }

        /// <summary>
        /// The inline PowerShell checks free space on fixed local disks against a 5GB threshold. If
        /// the first WMI query throws a COMException, it falls back to Win32_Volume and
        /// Win32_MappedLogicalDisk.
        /// </summary>
        static MachineScriptPolicy MachinePolicyTentacle()
        {
            return new MachineScriptPolicy
            {
                RunType = MachineScriptPolicyRunType.Inline,
                ScriptBody = "$freeDiskSpaceThreshold = 5GB\n\nTry {\n\tGet-WmiObject win32_LogicalDisk -ErrorAction Stop  | ? { ($_.DriveType -eq 3) -and ($_.FreeSpace -ne $null)} |  % { CheckDriveCapacity @{Name =$_.DeviceId; FreeSpace=$_.FreeSpace} }\n} Catch [System.Runtime.InteropServices.COMException] {\n\tGet-WmiObject win32_Volume | ? { ($_.DriveType -eq 3) -and ($_.FreeSpace -ne $null) -and ($_.DriveLetter -ne $null)} | % { CheckDriveCapacity @{Name =$_.DriveLetter; FreeSpace=$_.FreeSpace} }\n\tGet-WmiObject Win32_MappedLogicalDisk | ? { ($_.FreeSpace -ne $null) -and ($_.DeviceId -ne $null)} | % { CheckDriveCapacity @{Name =$_.DeviceId; FreeSpace=$_.FreeSpace} }\n}"
            };
        }

        /// <summary>
        /// The SSH health check gets an inline policy with an empty script body.
        /// </summary>
        static MachineScriptPolicy MachinePolicySsh()
        {
            return new MachineScriptPolicy { RunType = MachineScriptPolicyRunType.Inline, ScriptBody = "" };
        }
    }
}
