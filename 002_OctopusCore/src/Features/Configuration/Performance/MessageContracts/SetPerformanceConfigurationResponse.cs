/*
 * Returns the performance configuration resource built after the command was applied. It has the
 * same shape as the get response.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Performance.MessageContracts
{
    [MessageContract]
    public class SetPerformanceConfigurationResponse
    {
        /// <summary>
        /// Leaves Resource unset; outside derived types, a resource must be passed to the public
        /// constructor.
        /// </summary>
        protected SetPerformanceConfigurationResponse()
        {
        }

        public SetPerformanceConfigurationResponse(PerformanceConfigurationResource resource)
        {
            Resource = resource;
        }

        [Required]
        public PerformanceConfigurationResource Resource { get; set; }
    }
}
