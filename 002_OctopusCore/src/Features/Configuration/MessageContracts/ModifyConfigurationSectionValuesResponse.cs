/*
 * Returns a section's values after a modify command, typed as object with no fixed shape.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    [MessageContract]
    public class ModifyConfigurationSectionValuesResponse
    {
        /// <summary>
        /// Leaves Resource null; Required fails until it is set.
        /// </summary>
        protected ModifyConfigurationSectionValuesResponse()
        {
        }

        public ModifyConfigurationSectionValuesResponse(object resource)
        {
            Resource = resource;
        }

        [Required]
        public object Resource { get; set; }
    }
}
