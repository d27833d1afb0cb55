/*
 * Response contract carrying a machine policy resource used as a template.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyTemplateResponse
    {
        protected GetMachinePolicyTemplateResponse()
        {
        }

        public GetMachinePolicyTemplateResponse(MachinePolicyResource machinePolicyTemplate)
        {
            MachinePolicyTemplate = machinePolicyTemplate;
        }

        /// <summary>
        /// Marked Required, yet typed nullable, so a null template can still be deserialized.
        /// </summary>
        [Required]
        public MachinePolicyResource? MachinePolicyTemplate { get; set; }
    }
}
