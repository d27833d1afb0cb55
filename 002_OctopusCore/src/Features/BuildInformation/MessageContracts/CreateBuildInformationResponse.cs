/*
 * Response to creating build information. It carries the mapped build information resource and a
 * CreateBuildInformationResponseMode value, and both are required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class CreateBuildInformationResponse
    {
        /// <summary>
        /// The null! initializer only satisfies nullable analysis for the protected constructor;
        /// the public constructor sets both values.
        /// </summary>
        [Required]
        public OctopusPackageVersionBuildInformationMappedResource Resource { get; set; } = null!;
        [Required]
        public CreateBuildInformationResponseMode Mode { get; set; }

        public CreateBuildInformationResponse(OctopusPackageVersionBuildInformationMappedResource resource, CreateBuildInformationResponseMode mode)
        {
            Resource = resource;
            Mode = mode;
        }

        protected CreateBuildInformationResponse()
        {
        }
    }
}
