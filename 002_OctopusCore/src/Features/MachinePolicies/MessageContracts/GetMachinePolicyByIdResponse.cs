/*
 * Response contract carrying the single machine policy found by id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyByIdResponse
    {
        protected GetMachinePolicyByIdResponse() { /*json serialization*/ }

        /// <summary>
        /// The resource is required and is set only through this constructor or by serialization.
        /// </summary>
        public GetMachinePolicyByIdResponse(MachinePolicyResource machinePolicyResource)
        {
            MachinePolicyResource = machinePolicyResource;
        }

        [Required]
        public MachinePolicyResource MachinePolicyResource { get; set; }
    }
}
