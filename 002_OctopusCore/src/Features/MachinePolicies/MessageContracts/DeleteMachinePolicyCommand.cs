/*
 * Message contract asking to delete one machine policy, identified by its id within a space.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class DeleteMachinePolicyCommand: ICommand<DeleteMachinePolicyCommand, DeleteMachinePolicyResponse>, ISpaceScoped
    {
        protected DeleteMachinePolicyCommand() { }

        /// <summary>
        /// Both values are required; the protected constructor exists only for serialization.
        /// </summary>
        public DeleteMachinePolicyCommand(SpaceId spaceId, MachinePolicyId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public MachinePolicyId Id { get; set; }
    }
}
