/*
 * Request message for listing a space's certificates, answered with GetCertificatesResponse. Only
 * SpaceId is required. The optional fields filter or order the list, and Skip and Take page it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class GetCertificatesRequest : IRequest<GetCertificatesRequest, GetCertificatesResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetCertificatesRequest()
        {
        }

        public GetCertificatesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required] public SpaceId SpaceId { get; set; }
        /// <summary>
        /// Defaults to false when the caller does not set it.
        /// </summary>
        [Optional] public bool Archived { get; set; } = false;
        [Optional] public string Search { get; set; }
        [Optional] public string PartialName { get; set; }
        [Optional] public string Tenant { get; set; }
        [Optional] public string Ids { get; set; }
        [Optional] public string FirstResult { get; set; }
        [Optional] public string OrderBy { get; set; }
        /// <summary>
        /// Skip and Take are nullable, so an absent value stays distinct from zero. Each has its
        /// own pagination validator and description attribute.
        /// </summary>
        [Optional, PaginationSkipValidator, PaginationSkipDescription] public int? Skip { get; set; }
        [Optional, PaginationTakeValidator, PaginationTakeDescription(15)] public int? Take { get; set; }
    }
}
