/*
 * Returns the features configuration as it stands after an update, so the caller sees the merged
 * values without a second request.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts
{
    [MessageContract]
    public class UpdateFeaturesConfigurationResponse
    {
        public UpdateFeaturesConfigurationResponse(FeaturesConfigurationResource featuresConfigurationResource)
        {
            FeaturesConfigurationResource = featuresConfigurationResource;
        }

        /// <summary>
        /// Leaves the resource null; only a subclass or reflection can call it.
        /// </summary>
        protected UpdateFeaturesConfigurationResponse()
        {
        }
        [Required]
        public FeaturesConfigurationResource FeaturesConfigurationResource { get; set; }
    }
}
