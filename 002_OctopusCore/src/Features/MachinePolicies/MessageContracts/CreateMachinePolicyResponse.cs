/*
 * Response contract wrapping the machine policy resource produced by a create.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class CreateMachinePolicyResponse
    {
        protected CreateMachinePolicyResponse() { /*json serialization*/ }

        /// <summary>
        /// Wraps the created policy's resource; the protected constructor is for JSON.
        /// </summary>
        public CreateMachinePolicyResponse(MachinePolicyResource resource)
        {
            Resource = resource;
        }

        [Required]
        public MachinePolicyResource Resource { get; set; }
    }
}
