/*
 * Request for one built-in package by PackageId within a space, returning a
 * PackageFromBuiltInFeedResource wrapped in GetBuiltInPackageResponse.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetBuiltInPackageRequest : IRequest<GetBuiltInPackageRequest, GetBuiltInPackageResponse>, ISpaceScoped
    {
        protected GetBuiltInPackageRequest()
        {
        }
        
        public GetBuiltInPackageRequest(SpaceId spaceId, PackageId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public PackageId Id { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// Defaults to true, unlike IncludeNotes here and unlike the list request, where both flags
        /// default to false. Work items are therefore included unless a caller turns them off.
        /// </summary>
        [Optional]
        public bool IncludeWorkItems { get; set; } = true;

        [Optional]
        public bool IncludeNotes { get; set; } = false;
    }
}
