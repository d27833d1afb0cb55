/*
 * Describes a paginated request for lifecycles in one space, optionally narrowed by a partial name
 * and a lifecycle type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    public class GetLifecyclesRequestV2 : IRequest<GetLifecyclesRequestV2, GetLifecyclesResponseV2>, IPaginationRequest
    {
        /// <summary>
        /// Kept protected, so outside code must use the public constructor, which requires space
        /// and page bounds.
        /// </summary>
        protected GetLifecyclesRequestV2()
        {
        }

        public GetLifecyclesRequestV2(SpaceId spaceId, int skip, int take)
        {
            SpaceId = spaceId;
            Skip = skip;
            Take = take;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        [Optional]
        public string PartialName { get; set; }
        /// <summary>
        /// When null, the handler applies no type filter. Otherwise the value must parse to a model
        /// lifecycle type, or the filter throws.
        /// </summary>
        [Optional]
        public LifecycleType Type { get; set; }
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Required]
        public int Skip { get; set; }
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Required]
        public int Take { get; set; }
    }
}
