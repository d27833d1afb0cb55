/*
 * Message contract for changing an existing machine policy, identified by space and id, with Name
 * required. Every other field is nullable, and the handler in ModifyMachinePolicyCommandHandler
 * copies a field onto the stored policy only when it is non-null. A partial command therefore
 * leaves the omitted settings as they were.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class ModifyMachinePolicyCommand : ICommand<ModifyMachinePolicyCommand, ModifyMachinePolicyResponse>, ISpaceScoped
    {
        /// <summary>
        /// Parameterless constructor for serialization; it leaves all values unset.
        /// </summary>
        protected ModifyMachinePolicyCommand() {}

        public ModifyMachinePolicyCommand(SpaceId spaceId, MachinePolicyId id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
        }

        [Required, Description("The Space ID")]
        public SpaceId SpaceId { get; set; }
        
        [Required, Description("The Machine Policy ID")]
        public MachinePolicyId Id { get; set; }

        /// <summary>
        /// Required, and always written over the stored name by the handler.
        /// </summary>
        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// Nullable, unlike the plain bool on the create command. Null keeps the stored flag, while
        /// false on the current default policy is rejected by the handler.
        /// </summary>
        [Optional]
        public bool? IsDefault { get; set; }

        /// <summary>
        /// A non-null sub-policy replaces the stored one whole, and null keeps the stored one.
        /// </summary>
        [Optional]
        public MachineHealthCheckPolicyResource? MachineHealthCheckPolicy { get; set; }

        [Optional]
        public MachineConnectivityPolicyResource? MachineConnectivityPolicy { get; set; }

        [Optional]
        public MachineCleanupPolicyResource? MachineCleanupPolicy { get; set; }

        [Optional]
        public MachineUpdatePolicyResource? MachineUpdatePolicy { get; set; }

        [Optional]
        public MachineRpcCallRetryPolicyResource? MachineRpcCallRetryPolicy { get; set; }

        [Optional]
        public MachinePackageCacheRetentionPolicyResource? MachinePackageCacheRetentionPolicy { get; set; }

        /// <summary>
        /// For these timing values, only a value that is present overwrites the stored setting.
        /// </summary>
        [Optional]
        public TimeSpan? PollingRequestQueueTimeout { get; set; }

        [Optional]
        public TimeSpan? ConnectionRetrySleepInterval { get; set; }

        [Optional]
        public int? ConnectionRetryCountLimit { get; set; }

        [Optional]
        public TimeSpan? ConnectionRetryTimeLimit { get; set; }

        [Optional]
        public TimeSpan? ConnectionConnectTimeout { get; set; }
    }
}
