/*
 * A request for a template's sharing settings by slug alone, with no space or Git ref, and its
 * reply. The reply gives two separate facts: the array of individually shared space ids and a flag
 * for sharing to all spaces.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateSharingConfigurationRequest : IRequest<GetProcessTemplateSharingConfigurationRequest, GetProcessTemplateSharingConfigurationResponse>
    {
        protected GetProcessTemplateSharingConfigurationRequest() { }

        public GetProcessTemplateSharingConfigurationRequest(string slug)
        {
            Slug = slug;
        }

        [Required]
        public string Slug { get; set; } = null!;
    }

    [MessageContract]
    public class GetProcessTemplateSharingConfigurationResponse
    {
        /// <summary>
        /// The given array is stored by reference, so the caller's array becomes the reply's array
        /// and later changes to it show through.
        /// </summary>
        public GetProcessTemplateSharingConfigurationResponse(SpaceId[] individuallySharedSpaceIds, bool sharedToAllSpaces)
        {
            IndividuallySharedSpaceIds = individuallySharedSpaceIds;
            SharedToAllSpaces = sharedToAllSpaces;
        }

        [Required]
        public SpaceId[] IndividuallySharedSpaceIds { get; set; } = null!;

        [Required]
        public bool SharedToAllSpaces { get; set; } 
    }
}
