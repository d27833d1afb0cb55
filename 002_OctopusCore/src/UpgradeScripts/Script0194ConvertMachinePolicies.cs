/*
 * Upgrades every stored machine policy's JSON to a new layout. A top-level health check type is
 * derived from the Tentacle endpoint's run type, and the Tentacle and SSH endpoint sections are
 * replaced by PowerShell and Bash sections that hold the script body and a normalized run type.
 * Execute loads all policies once, converts each one and writes it back, then checks the
 * unconverted JSON for policies where SSH uses OnlyConnectivity but Tentacle does not. Those
 * policies are reloaded as full rows, copied under ids from a newly reserved key block with the
 * health check type forced to OnlyConnectivity, and inserted. Their SSH machines are then moved to
 * the copies in batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Shared.Util;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0194ConvertMachinePolicies : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// Upper bound that LimitLength applies to the names of copied policies. For example, a
        /// 190-character name plus the 20-character " (Connectivity only)" suffix is 210
        /// characters, which is cut to 200.
        /// </summary>
        const int DefaultMaxStringLength = 200;
        
        const string SelectAllMachinePoliciesSql = "SELECT [Id], [Json] FROM [dbo].[MachinePolicy];";

        const string SelectSpecificMachinePoliciesSql = "SELECT [Id], [Name], [IsDefault], [Json], [SpaceId] FROM [dbo].[MachinePolicy] WHERE [Id] IN ({0});";

        const string InsertMachinePolicySql =
            "INSERT INTO [dbo].[MachinePolicy] ([Id], [Name], [IsDefault], [Json], [SpaceId]) VALUES (@id, @name, @isDefault, @json, @spaceId);";

        /// <summary>
        /// Only rows whose CommunicationStyle is 'SSH' are selected, so Tentacle machines keep the
        /// original policy.
        /// </summary>
        const string SelectSshMachinesSql =
            "SELECT [Id], [MachinePolicyId] FROM [dbo].[Machine] WHERE [CommunicationStyle] = 'SSH' AND [MachinePolicyId] IN ({0});";

        const string UpdateMachinePolicyForMachinesSql = "UPDATE [dbo].[Machine] SET [MachinePolicyId] = {0} WHERE [Id] IN ({1});";

        const string TentacleEndpointHealthCheckPolicyPropertyName = "TentacleEndpointHealthCheckPolicy";
        const string SshEndpointHealthCheckPolicyPropertyName = "SshEndpointHealthCheckPolicy";
        const string PowerShellHealthCheckPolicyPropertyName = "PowerShellHealthCheckPolicy";
        const string BashHealthCheckPolicyPropertyName = "BashHealthCheckPolicy";
        const string MachineHealthCheckPolicyPropertyName = "MachineHealthCheckPolicy";
        const string RunTypePropertyName = "RunType";
        const string HealthCheckTypePropertyName = "HealthCheckType";
        const string OnlyConnectivityHealthCheckType = "OnlyConnectivity";
        const string RunScriptHealthCheckType = "RunScript";
        const string InlineRunType = "Inline";
        const string InheritFromDefaultRunType = "InheritFromDefault";
        const string ScriptBodyPropertyName = "ScriptBody";

        /// <summary>
        /// The same settings are used to deserialize loaded JSON and to serialize the JSON written
        /// back or inserted.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// Stays null until Execute assigns it, so the instance methods that log may only run after
        /// Execute has started.
        /// </summary>
        IUpgradeLog log = null!;

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog upgradeLog)
        {
            log = upgradeLog;

            log.LogInformation("Converting machine policies to support PowerShell and Bash health check scripts...");

            log.LogInformation("Loading existing machine policies...");
            // The list is materialized because it is enumerated twice. ConvertMachinePolicyJson
            // works on a deep clone, so these JObjects keep the old
            // TentacleEndpointHealthCheckPolicy and SshEndpointHealthCheckPolicy sections that the
            // check below reads, even after conversion removes them from the stored JSON.
            List<(string Id, JObject Json)> machinePolicies = LoadAllMachinePolicies(commandExecutor);
            
            ConvertMachinePoliciesToNewFormat(commandExecutor, machinePolicies);

            var machinePolicyIdsWithOnlyConnectivityHealthCheckType = machinePolicies.Where(m => RequiresMigrationToOnlyConnectivityPolicy(m.Json))
                .Select(m => m.Id).ToList();
            if (machinePolicyIdsWithOnlyConnectivityHealthCheckType.Any())
            {
                // Octopus 3.2.0 introduced a new health check type, "OnlyConnectivity", which allows skipping any further analysis for a machine if the initial network test succeeds
                // However, Octopus also introduced this as an option for both Listening and Polling Tentacles, as well as SSH endpoints. Due to the way we process health checks
                // for deployment targets this is now only valid for Listening and Polling Tentacles. However, many people are now using this setting for SSH targets as well, which
                // means they will automatically fail on their health checks until the machine is updated. This can cause issues for people using scripts that run health checks,
                // and is expected to be a fairly common issue.
                // 
                // To mitigate, we are duplicating any machine policies that use the "OnlyConnectivity" option for the SSH health check type and moving any existing machines using
                // those policies to the new policy. This allows people to keep the same configuration for Listening/Polling Tentacles, and to still pick up any future changes to 
                // any other settings in the policies being duplicated (for example, when we introduced the two new powershell/bash health checks)
                MigrateOnlyConnectivitySshPolicies(commandExecutor, machinePolicyIdsWithOnlyConnectivityHealthCheckType.ToArray());
            }
        }

        void ConvertMachinePoliciesToNewFormat(IDbCommandExecutor commandExecutor, 
                                               IReadOnlyCollection<(string Id, JObject Json)> machinePolicies)
        {
            log.LogInformation($"Updating {machinePolicies.Count} existing machine policies with the new format...");
            // Each policy is converted and written back on its own through UpdateJson, keyed by
            // its id.
            foreach (var machinePolicy in machinePolicies)
            {
                string id = machinePolicy.Id;
                var oldJson = machinePolicy.Json;

                JObject newJson = ConvertMachinePolicyJson(oldJson);

                commandExecutor.UpdateJson(
                                           "MachinePolicy",
                                           id,
                                           JsonConvert.SerializeObject(newJson, jsonSettings));
            }
        }

        /// <summary>
        /// Returns true only when the SSH run type is OnlyConnectivity and the Tentacle run type is
        /// not, compared case-insensitively. When both use it, ConvertHealthCheckType already sets
        /// HealthCheckType to OnlyConnectivity, so no copy is made. A missing nested section makes
        /// the chained indexers throw a NullReferenceException.
        /// </summary>
        static bool RequiresMigrationToOnlyConnectivityPolicy(JObject originalJson)
        {
            var tentacleHealthCheckPolicyUsesOnlyConnectivity = string.Equals(
                originalJson[MachineHealthCheckPolicyPropertyName]![TentacleEndpointHealthCheckPolicyPropertyName]![RunTypePropertyName]!.ToString(),
                OnlyConnectivityHealthCheckType, StringComparison.OrdinalIgnoreCase);

            var sshHealthCheckPolicyUsesOnlyConnectivity = string.Equals(
                originalJson[MachineHealthCheckPolicyPropertyName]![SshEndpointHealthCheckPolicyPropertyName]![RunTypePropertyName]!.ToString(),
                OnlyConnectivityHealthCheckType, StringComparison.OrdinalIgnoreCase);

            return sshHealthCheckPolicyUsesOnlyConnectivity && !tentacleHealthCheckPolicyUsesOnlyConnectivity;
        }

        void MigrateOnlyConnectivitySshPolicies(IDbCommandExecutor commandExecutor, IReadOnlyCollection<string> machinePolicyIds)
        {
            log.LogInformation("Duplicating existing machine policies that use the 'connectivity only' SSH health check type...");

            // Rows are read again after the conversion pass, so the Json column returned is
            // whatever the earlier UpdateJson calls stored, and Name, IsDefault and SpaceId are
            // available for the copies.
            var originalMachinePolicies = LoadSpecificMachinePolicies(commandExecutor, machinePolicyIds);
            log.LogWarning($"Creating duplicates of the machine policies {string.Join(", ", originalMachinePolicies.Select(m => m.Name))}");

            // One key is needed for each copy. GetNextKey reserves a block rounded up to a
            // multiple of ten and returns the number just below the block's first id.
            int nextKeyBlock = GetNextKey(commandExecutor, machinePolicyIds.Count);
            // ToList is needed because the iterator is lazy, and the list is both inserted and
            // indexed by position below.
            var duplicatedMachinePolicies = DuplicateMachinePoliciesWithOnlyConnectivityHealthCheckType(originalMachinePolicies, nextKeyBlock).ToList();

            InsertMachinePolicies(commandExecutor, duplicatedMachinePolicies);

            log.LogWarning(
                           "New machine policies have been created to allow 'connectivity only' health checks to SSH machines. Any references to machine policy ids or names in your custom scripts will need to be updated to reflect this change. See the following for the mapping from existing to new machine policies:");

            var machinePolicyMapping = new Dictionary<string, MachinePolicyRecord>();
            // Pairs originals with copies by index. This works because the duplication iterator
            // yields the copies in the same order as its input.
            for (var i = 0; i < originalMachinePolicies.Count; i++)
            {
                log.LogInformation($"'{originalMachinePolicies[i].Name}' has been copied to '{duplicatedMachinePolicies[i].Name}'");
                machinePolicyMapping.Add(originalMachinePolicies[i].Id, duplicatedMachinePolicies[i]);
            }

            log.LogInformation("Copying existing SSH machines to the new 'connectivity only' machine policy.");
            // Only policies that have at least one SSH machine appear in this sequence. A copied
            // policy with no SSH machines is still inserted, but no machines move to it.
            foreach (var machinePolicyNewIdAndSshMachineIds in LoadSshMachinesGroupedByMachinePolicy(commandExecutor, originalMachinePolicies))
            {
                var originalMachinePolicy = machinePolicyNewIdAndSshMachineIds.Item1;
                var sshMachineIds = machinePolicyNewIdAndSshMachineIds.Item2;

                // The lookup cannot miss, because groups are keyed by ids taken from
                // originalMachinePolicies, which the mapping was filled from.
                var duplicatedMachinePolicy = machinePolicyMapping[originalMachinePolicy.Id];

                UpdateMachinePolicyForMachines(commandExecutor, duplicatedMachinePolicy.Id, sshMachineIds);
                log.LogWarning($"{sshMachineIds.Count} SSH {"machine".Plural(sshMachineIds.Count)} moved to the machine policy '{duplicatedMachinePolicy.Name}'.");
            }
        }

        /// <summary>
        /// Lazy iterator that yields one copy for each input, with sequential ids after nextKey.
        /// For example, nextKey 40 and two originals give MachinePolicies-41 and
        /// MachinePolicies-42. It also sets IsDefault to false on each original record in memory,
        /// and only the new record is returned.
        /// </summary>
        internal IEnumerable<MachinePolicyRecord> DuplicateMachinePoliciesWithOnlyConnectivityHealthCheckType(
            IReadOnlyList<MachinePolicyRecord> machinePolicies, int nextKey)
        {
            foreach (var original in machinePolicies)
            {
                original.IsDefault = false;

                var json = JsonConvert.DeserializeObject<JObject>(original.Json, jsonSettings);
                // Only HealthCheckType is changed. Every other setting is copied from the
                // original's stored Json string.
                json![MachineHealthCheckPolicyPropertyName]![HealthCheckTypePropertyName] = OnlyConnectivityHealthCheckType;

                yield return new MachinePolicyRecord
                {
                    Id = $"MachinePolicies-{++nextKey}",
                    Name = LimitLength(original.Name + " (Connectivity only)"),
                    IsDefault = false,
                    Json = JsonConvert.SerializeObject(json, jsonSettings),
                    SpaceId = original.SpaceId
                };
            }
        }

        /// <summary>
        /// Re-keys SSH machine id lists from each original policy id to the id of the copy at the
        /// same index. Originals with no entry are left out, and the lists themselves are reused
        /// rather than copied.
        /// </summary>
        internal static IReadOnlyDictionary<string, List<string>> MoveSshTargetsToDuplicatedMachinePolicies(
            IReadOnlyDictionary<string, List<string>> machinePolicySshMachines,
            IReadOnlyList<MachinePolicyRecord> originalMachinePolicies,
            IReadOnlyList<MachinePolicyRecord> duplicatedMachinePolicies)
        {
            var machinePoliciesAndForSshMachines = new Dictionary<string, List<string>>();
            for (int i = 0; i < originalMachinePolicies.Count; i++)
            {
                var originalMachinePolicy = originalMachinePolicies[i];
                var duplicatedMachinePolicy = duplicatedMachinePolicies[i];

                if (machinePolicySshMachines.TryGetValue(originalMachinePolicy.Id, out var sshMachineIds))
                {
                    machinePoliciesAndForSshMachines[duplicatedMachinePolicy.Id] = sshMachineIds;
                }
            }

            return machinePoliciesAndForSshMachines;
        }
        
        /// <summary>
        /// DeepClone keeps the caller's JObject unchanged. ConvertHealthCheckType must run first
        /// because it reads the Tentacle section's RunType, which ConvertHealthCheckPolicy removes.
        /// </summary>
        internal static JObject ConvertMachinePolicyJson(JObject originalJson)
        {
            var json = originalJson.DeepClone();

            ConvertHealthCheckType(json);
            ConvertHealthCheckPolicy(json, TentacleEndpointHealthCheckPolicyPropertyName, PowerShellHealthCheckPolicyPropertyName);
            ConvertHealthCheckPolicy(json, SshEndpointHealthCheckPolicyPropertyName, BashHealthCheckPolicyPropertyName);

            // A deep clone of a JObject is a JObject, so this cast yields a non-null object for
            // JObject input.
            return json as JObject;
        }

        /// <summary>
        /// Builds the new section with only ScriptBody and the mapped RunType, so any other
        /// properties of the old section are dropped. The new section is added under
        /// MachineHealthCheckPolicy before the old property is removed.
        /// </summary>
        static void ConvertHealthCheckPolicy(JToken json, string from, string to)
        {
            var healthCheckPolicy = (JObject)json[MachineHealthCheckPolicyPropertyName]!;
            var newHealthCheckPolicyType = new JObject
            {
                [ScriptBodyPropertyName] = (string)healthCheckPolicy[from]![ScriptBodyPropertyName]!,
                [RunTypePropertyName] = GetRunType((string)healthCheckPolicy[from]![RunTypePropertyName]!)
            };

            json[MachineHealthCheckPolicyPropertyName]![to] = newHealthCheckPolicyType;
            healthCheckPolicy.Property(from).Remove();
        }

        /// <summary>
        /// For example, a Tentacle RunType of "onlyconnectivity" sets HealthCheckType to
        /// OnlyConnectivity, and any other value sets it to RunScript. The SSH run type has no
        /// effect here.
        /// </summary>
        static void ConvertHealthCheckType(JToken json)
        {
            var tentacleOnlyConnectivity = string.Equals(
                json[MachineHealthCheckPolicyPropertyName]![TentacleEndpointHealthCheckPolicyPropertyName]![RunTypePropertyName]!.ToString(),
                OnlyConnectivityHealthCheckType, StringComparison.OrdinalIgnoreCase);

            json[MachineHealthCheckPolicyPropertyName]![HealthCheckTypePropertyName] = tentacleOnlyConnectivity ? OnlyConnectivityHealthCheckType : RunScriptHealthCheckType;
        }

        /// <summary>
        /// Normalizes casing, so "INLINE" becomes "Inline". Every other value, including
        /// OnlyConnectivity or null, maps to InheritFromDefault.
        /// </summary>
        static string GetRunType(string oldRunType)
        {
            return string.Equals(oldRunType, InlineRunType, StringComparison.OrdinalIgnoreCase) ? InlineRunType : InheritFromDefaultRunType;
        }

        /// <summary>
        /// Reads only Id and Json, deserializing each Json value with the shared settings into a
        /// JObject for conversion.
        /// </summary>
        List<(string Id, JObject Json)> LoadAllMachinePolicies(IDbCommandExecutor commandExecutor)
        {
            return commandExecutor.Stream<(string, JObject)>(SelectAllMachinePoliciesSql, r =>
                                                                 (r["Id"].ToString()!,
                                                                  JsonConvert.DeserializeObject<JObject>(r["Json"].ToString()!,
                                                                                                         jsonSettings))).ToList();
        }

        /// <summary>
        /// bool.Parse accepts "True" or "False" in any case and throws a FormatException for any
        /// other IsDefault text.
        /// </summary>
        static IReadOnlyList<MachinePolicyRecord> LoadSpecificMachinePolicies(IDbCommandExecutor commandExecutor,
                                                                              IReadOnlyCollection<string> machinePolicyIds)
        {
            var parameters = new Dictionary<string, object?>();
            var sql = string.Format(SelectSpecificMachinePoliciesSql, ToSql(machinePolicyIds, parameters));
            return commandExecutor.Stream(sql, r =>
                                               new MachinePolicyRecord
                                               {
                                                   Id = r["Id"].ToString()!,
                                                   Name = r["Name"].ToString()!,
                                                   IsDefault = bool.Parse(r["IsDefault"].ToString()!),
                                                   Json = r["Json"].ToString()!,
                                                   SpaceId = r["SpaceId"].ToString()!
                                               },
                                          parameters)
                .ToList();
        }

        static string ToSql(IReadOnlyCollection<string> ids, IDictionary<string, object?> parameters)
        {
            return string.Join(", ", ids.Select((id, index) =>
            {
                var parameterName = "id" + index;
                parameters[parameterName] = id;
                return "@" + parameterName;
            }));
        }

        /// <summary>
        /// The block size is rounded up to a multiple of ten: 3 keys give 10, 10 give 10, and 11
        /// give 20.
        /// </summary>
        static int GetNextKey(IDbCommandExecutor commandExecutor, int numberOfKeysRequired)
        {
            var blockSize = (int)(Math.Ceiling(numberOfKeysRequired / 10d) * 10);

            var parameters = new Dictionary<string, object?>
            {
                { "collectionName", "MachinePolicy" },
                { "blockSize", blockSize }
            };

            int nextKeyBlock = 0;
            // Calls the GetNextKeyBlock stored procedure for the MachinePolicy collection and
            // reads the first column of the first returned row.
            commandExecutor.ExecuteReader(
                "GetNextKeyBlock",
                reader =>
                {
                    reader.Read();
                    nextKeyBlock = reader.GetInt32(0);
                },
                parameters,
                CommandType.StoredProcedure);

            // The returned value is treated as the top of the reserved block. For example, 50 with
            // a block size of 10 returns 40, and the duplication iterator's pre-increment then
            // produces ids 41, 42 and so on.
            return nextKeyBlock - blockSize;
        }

        static void InsertMachinePolicies(IDbCommandExecutor commandExecutor, IReadOnlyList<MachinePolicyRecord> machinePolicies)
        {
            // Inserts one row per record, in list order, with every column passed as a parameter.
            foreach (var machinePolicy in machinePolicies)
            {
                var parameters = new Dictionary<string, object?>
                {
                    { "id", machinePolicy.Id },
                    { "name", machinePolicy.Name },
                    { "isDefault", machinePolicy.IsDefault },
                    { "json", machinePolicy.Json },
                    { "spaceId", machinePolicy.SpaceId }
                };

                commandExecutor.ExecuteNonQuery(InsertMachinePolicySql, parameters, null);
            }
        }

        /// <summary>
        /// The IN filter limits rows to the given policy ids, so each group key is found in
        /// machinePoliciesById. Each result pairs the full policy record with the ids of its SSH
        /// machines.
        /// </summary>
        static IReadOnlyCollection<(MachinePolicyRecord MachinePolicy, List<string> SshMachineIds)> LoadSshMachinesGroupedByMachinePolicy(IDbCommandExecutor commandExecutor,
            IReadOnlyList<MachinePolicyRecord> machinePolicies)
        {
            var machinePoliciesById = machinePolicies.ToDictionary(m => m.Id);
            var originalMachinePolicyIds = machinePolicies.Select(m => m.Id).ToList();

            var parameters = new Dictionary<string, object?>();
            var sql = string.Format(SelectSshMachinesSql, ToSql(originalMachinePolicyIds, parameters));
            return commandExecutor.Stream<(string MachinePolicyId, string MachineId)>(sql, r => (r["MachinePolicyId"].ToString()!, r["Id"].ToString()!), parameters)
                .GroupBy(r => r.MachinePolicyId, r => r.MachineId, (key, group) =>
                                                                     (machinePoliciesById[key], group.ToList()))
                .ToList();
        }

        static void UpdateMachinePolicyForMachines(IDbCommandExecutor commandExecutor, string machinePolicyId, IReadOnlyCollection<string> machineIds)
        {
            // Processes ids in batches of 1000. For example, 2500 ids give batches of 1000, 1000
            // and 500, so each statement carries at most 1001 parameters, under SQL Server's
            // 2100-parameter limit.
            for (var i = 0; i * 1000 < machineIds.Count; i++)
            {
                var ids = machineIds.Skip(i * 1000).Take(1000).ToList();

                // A fresh dictionary is created for each batch so that the id0 to id999 names from
                // ToSql start again without old entries.
                var parameters = new Dictionary<string, object?> { { "machinePolicyId", machinePolicyId } };
                var sql = string.Format(UpdateMachinePolicyForMachinesSql, "@machinePolicyId", ToSql(ids, parameters));
                commandExecutor.ExecuteNonQuery(sql, parameters, null);
            }
        }

        /// <summary>
        /// Keeps at most DefaultMaxStringLength characters, and shorter names are returned whole.
        /// </summary>
        internal static string LimitLength(string name)
        {
            return name.Substring(0, Math.Min(name.Length, DefaultMaxStringLength));
        }

        /// <summary>
        /// Holds one full MachinePolicy row with Json kept as a raw string. The JsonProperty
        /// attributes let Newtonsoft.Json serialize these internal properties.
        /// </summary>
        internal class MachinePolicyRecord
        {
            [JsonProperty]
            internal string Id { get; set; }

            [JsonProperty]
            internal string Name { get; set; }

            [JsonProperty]
            internal bool IsDefault { get; set; }

            [JsonProperty]
            internal string Json { get; set; }

            [JsonProperty]
            internal string SpaceId { get; set; }
        }
    }
}
