/*
 * Response wrapping the mapped build information resource returned by a lookup by id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class GetBuildInformationByIdResponse
    {
        /// <summary>
        /// The null! initializer only satisfies nullable analysis for the protected constructor;
        /// the public constructor sets the resource.
        /// </summary>
        [Required] public OctopusPackageVersionBuildInformationMappedResource Resource { get; set; } = null!;

        public GetBuildInformationByIdResponse(OctopusPackageVersionBuildInformationMappedResource resource)
        {
            Resource = resource;
        }

        protected GetBuildInformationByIdResponse()
        {
        }
    }
}
