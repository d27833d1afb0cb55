/*
 * Models one planned action within a step: its id, name, type, version, target machine, worker
 * pool, run condition and a key/value context. ForTarget makes an independent copy bound to one
 * deployment target by serializing the action to JSON and reading it back, then setting MachineId.
 * MatchesTargetContext tests that binding, so steps can tell which actions belong to which target.
 * The context dictionary is built in the constructor with case-insensitive keys, and
 * deserialization fills that instance rather than replacing it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Serialization;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.ExecutionsV2.Planning
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class PlannedAction : INamedAction
    {
        public PlannedAction()
        {
            // Keys compare ignoring case, so "Foo" and "foo" name the same context entry.
            Context = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        }

        public string? ActionId { get; set; }
        public string? Name { get; set; }
        public string? ActionType { get; set; }
        public string? Version { get; set; }
        public string? MachineId { get; set; }

        /// <summary>
        /// Reuse makes the JSON reader fill the dictionary created in the constructor, so a
        /// deserialized copy keeps case-insensitive keys.
        /// </summary>
        [DeepCloner<DictionaryStringStringCloner, Dictionary<string, string>>]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, string>? Context { get; protected set; }

        public bool IsPackageStep { get; set; }
        public bool IsRequired { get; set; }
        public WorkerPoolId? WorkerPoolId { get; set; }
        public ExecutionActionCondition Condition { get; set; }
        public bool IsFromStepPackage { get; set; }
        public string? TriggeringActionId { get; set; }
        public string? TriggeringActionName { get; set; }
        string? INamedAction.Id => ActionId;
        public string? ProcessTemplateConsumingActionName { get; set; }

        [JsonIgnore]
        [NotMapped]
        public bool IsFromProcessTemplate => !string.IsNullOrEmpty(ProcessTemplateConsumingActionName);

        /// <summary>
        /// The JSON round trip yields a copy that shares no mutable state with this action,
        /// including Context; only the copy's MachineId changes.
        /// </summary>
        public PlannedAction ForTarget(ExecutionsDeploymentTarget machine)
        {
            var settn = JsonSerialization.GetBasicWebResponseSerializerSettings(null);
            var copy = JsonConvert.DeserializeObject<PlannedAction>(JsonConvert.SerializeObject(this, settn), settn)!;
            copy.MachineId = machine.Id;
            return copy;
        }

        /// <summary>
        /// A null machine id matches every action; otherwise only an exact, case-sensitive match
        /// counts, so "M1" does not match "m1".
        /// </summary>
        public bool MatchesTargetContext(string? machineId) => machineId == null || MachineId == machineId;
    }
}
