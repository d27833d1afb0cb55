/*
 * Response contract carrying the machine policy resource as it was after a modify was saved.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class ModifyMachinePolicyResponse
    {
        protected ModifyMachinePolicyResponse() { /*json serialization*/ }

        /// <summary>
        /// The handler builds this from the policy after it has been updated in the store.
        /// </summary>
        public ModifyMachinePolicyResponse(MachinePolicyResource resource)
        {
            Resource = resource;
        }

        [Required]
        public MachinePolicyResource Resource { get; set; }
    }
}
