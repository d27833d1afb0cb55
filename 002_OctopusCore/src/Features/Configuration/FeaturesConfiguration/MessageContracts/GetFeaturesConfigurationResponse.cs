/*
 * Wraps the features configuration resource returned for a get request.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts
{
    [MessageContract]
    public class GetFeaturesConfigurationResponse
    {
        public GetFeaturesConfigurationResponse(FeaturesConfigurationResource featuresConfigurationResource)
        {
            FeaturesConfigurationResource = featuresConfigurationResource;
        }

        /// <summary>
        /// Leaves the resource null; only a subclass or reflection can call it, and Required fails
        /// until the resource is set.
        /// </summary>
        protected GetFeaturesConfigurationResponse()
        {
        }

        [Required]
        public FeaturesConfigurationResource FeaturesConfigurationResource { get; set; }
    }
}
