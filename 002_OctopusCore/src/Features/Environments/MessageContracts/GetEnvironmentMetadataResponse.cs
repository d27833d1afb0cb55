/*
 * Reply to GetEnvironmentMetadataRequest carrying a List of DeploymentEnvironmentSettingsMetadata,
 * one extension id and its Metadata per entry.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetEnvironmentMetadataResponse
    {
        /// <summary>
        /// Keeps the list passed in as is, so later changes to that list show through Resource.
        /// </summary>
        public GetEnvironmentMetadataResponse(List<DeploymentEnvironmentSettingsMetadata> resource)
        {
            Resource = resource;
        }

        protected GetEnvironmentMetadataResponse() { }
        
        [Required(AllowEmptyStrings = false)]
        public List<DeploymentEnvironmentSettingsMetadata> Resource { get; set; }
    }
}
