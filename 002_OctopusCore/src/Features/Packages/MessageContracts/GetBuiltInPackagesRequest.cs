/*
 * Paged query over a space's built-in packages, answered with a ResourceCollection of
 * PackageFromBuiltInFeedResource. Every field except SpaceId is optional, and the constructor sets
 * only SpaceId.
 */
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetBuiltInPackagesRequest : IRequest<GetBuiltInPackagesRequest, GetBuiltInPackagesResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetBuiltInPackagesRequest()
        {
        }
        
        public GetBuiltInPackagesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Optional]
        public string? Filter { get; set; }

        [Optional]
        public string? NuGetPackageId { get; set; }

        /// <summary>
        /// These three flags are nullable but initialised to false. They read false unless a caller
        /// sets them, and they are null only when null is assigned explicitly.
        /// </summary>
        [Optional]
        public bool? IncludeNotes { get; set; } = false;

        [Optional]
        public bool? IncludeWorkItems { get; set; } = false;

        [Optional]
        public bool? Latest { get; set; } = false;
        
        /// <summary>
        /// Skip and Take stay null when omitted. Their values are checked by the pagination
        /// validator attributes, and the type also implements IOptionalPaginationRequest.
        /// </summary>
        [Optional]
        [PaginationSkipDescription]
        [PaginationSkipValidator]
        public int? Skip { get; set; }

        [Optional]
        [PaginationTakeDescription]
        [PaginationTakeValidator]
        public int? Take { get; set; }
    }
}
