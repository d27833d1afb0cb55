/*
 * Defines two ways to list a space's environments. GetEnvironmentsRequest returns
 * GetEnvironmentsResponse, takes optional Skip and Take, and can filter by ids, partial name or
 * exact name. GetEnvironmentsRequestV2 returns a PaginatedCollection of BaseEnvironmentV2Resource,
 * takes Skip and Take in its constructor, and filters by ids, environment type or partial name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetEnvironmentsRequest : IRequest<GetEnvironmentsRequest, GetEnvironmentsResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        /// <summary>
        /// Starts as an empty array, so an unset id filter reads as no ids rather than null.
        /// </summary>
        [Optional]
        public DeploymentEnvironmentId[] Ids { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        protected GetEnvironmentsRequest() { }

        public GetEnvironmentsRequest(SpaceId spaceId) { SpaceId = spaceId; }

        [Required(AllowEmptyStrings = false)]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public string? PartialName { get; set; }
        
        [Optional]
        public string? Name { get; set; }

        /// <summary>
        /// Nullable here, so a caller may leave paging unset; in the V2 request both values are
        /// plain ints.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// The description attribute is given 10 here, while the V2 request's takes no argument.
        /// </summary>
        [PaginationTakeValidator]
        [PaginationTakeDescription(10)]
        [Optional]
        public int? Take { get; set; }
    }

    [MessageContract]
    public class GetEnvironmentsRequestV2 :
        IRequest<
            GetEnvironmentsRequestV2,
            PaginatedCollection<BaseEnvironmentV2Resource>>,
        IPaginationRequest,
        ISpaceScoped
    {
        [Optional]
        public DeploymentEnvironmentId[] Ids { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        protected GetEnvironmentsRequestV2() { }

        public GetEnvironmentsRequestV2(
            SpaceId spaceId,
            int skip,
            int take)
        {
            SpaceId = spaceId;
            Skip = skip;
            Take = take;
        }

        [Required(AllowEmptyStrings = false)]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Nullable array, so an unset type filter is null, unlike Ids, which starts empty.
        /// </summary>
        [Optional]
        public EnvironmentType[]? Type { get; set; }

        [Optional]
        public string? PartialName { get; set; }

        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Required(AllowEmptyStrings = false)]
        public int Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Required(AllowEmptyStrings = false)]
        public int Take { get; set; }
    }
}
