using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.MachinePolicies;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.MachinePolicies.Events
{
    [MessageContract]
    public class MachinePolicyDeletedEvent : IEvent
    {
        /// <summary>
        /// Old format without SpaceId. Only Create calls it, when no space is known, leaving
        /// SpaceId null.
        /// </summary>
        MachinePolicyDeletedEvent(MachinePolicyId machinePolicyId, MachinePolicyId defaultMachinePolicyId)
        {
            this.MachinePolicyId = machinePolicyId;
            this.DefaultMachinePolicyId = defaultMachinePolicyId;
        }

        /// <summary>
        /// Json.NET uses this constructor. Payloads without a spaceId still deserialize, and
        /// SpaceId stays null.
        /// </summary>
        [JsonConstructor]
        MachinePolicyDeletedEvent(SpaceId spaceId, MachinePolicyId machinePolicyId, MachinePolicyId defaultMachinePolicyId)
        {
            this.SpaceId = spaceId;
            this.MachinePolicyId = machinePolicyId;
            this.DefaultMachinePolicyId = defaultMachinePolicyId;
        }

        [Optional]
        public SpaceId? SpaceId { get; }
        [Required]
        public MachinePolicyId MachinePolicyId { get; }
        [Required]
        public MachinePolicyId DefaultMachinePolicyId { get; }

        /// <summary>
        /// Both constructors are private, so Create is the only way to build the event in code. A
        /// null space id selects the old format, and any other value selects the new one.
        /// </summary>
        public static MachinePolicyDeletedEvent Create(SpaceId? spaceId, MachinePolicyId machinePolicyId, MachinePolicyId defaultMachinePolicyId)
        {
            if (spaceId is not null)
            {
                return new MachinePolicyDeletedEvent(spaceId, machinePolicyId, defaultMachinePolicyId);
            }

            // Basically this should only happen for the duration between the server and release manager being upgraded to a later major version and their consumers
            // catching up to the later major version. As soon as we start revoking the long term contracts (which would be at least a few months), we can eliminate the old format.
            return new MachinePolicyDeletedEvent(machinePolicyId, defaultMachinePolicyId);
        }
    }
}
