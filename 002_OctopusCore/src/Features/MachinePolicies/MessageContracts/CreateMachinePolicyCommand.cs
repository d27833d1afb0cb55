/*
 * Message contract carrying everything needed to create a machine policy in a space, with only
 * SpaceId and Name required. The five main sub-policy resources start as new instances, so a
 * caller that omits them still sends non-null values. The package cache retention policy and the
 * connection timing values are nullable and have no default.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class CreateMachinePolicyCommand : ICommand<CreateMachinePolicyCommand, CreateMachinePolicyResponse>, ISpaceScoped
    {
        /// <summary>
        /// Parameterless constructor for serialization; it leaves Name unset, while the property
        /// initializers below still run.
        /// </summary>
        protected CreateMachinePolicyCommand() {}

        public CreateMachinePolicyCommand(SpaceId spaceId, string name)
        {
            SpaceId = spaceId;
            Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        [Optional]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Defaults to a new resource rather than null, unlike MachinePackageCacheRetentionPolicy
        /// further down.
        /// </summary>
        [Optional]
        public MachineHealthCheckPolicyResource MachineHealthCheckPolicy { get; set; } = new MachineHealthCheckPolicyResource();

        [Optional]
        public MachineConnectivityPolicyResource MachineConnectivityPolicy { get; set; } = new MachineConnectivityPolicyResource();

        [Optional]
        public MachineCleanupPolicyResource MachineCleanupPolicy { get; set; } = new MachineCleanupPolicyResource();

        [Optional]
        public MachineUpdatePolicyResource MachineUpdatePolicy { get; set; } = new MachineUpdatePolicyResource();

        [Optional]
        public MachineRpcCallRetryPolicyResource MachineRpcCallRetryPolicy { get; set; } = new MachineRpcCallRetryPolicyResource();

        /// <summary>
        /// Nullable with no initializer, so an omitted value stays null.
        /// </summary>
        [Optional]
        public MachinePackageCacheRetentionPolicyResource? MachinePackageCacheRetentionPolicy { get; set; }

        /// <summary>
        /// These timing settings are nullable, so null means the caller gave no value.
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
