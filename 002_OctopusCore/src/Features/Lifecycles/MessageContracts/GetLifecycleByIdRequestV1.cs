/*
 * Carries the space and lifecycle id for a single-lifecycle lookup; its IRequest type arguments
 * name GetLifecycleByIdResponseV1 as the reply. The protected constructor is for the serializer,
 * and callers use the public one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    /// <summary>
    /// Request for one lifecycle, identified by its ID within a space.
    /// </summary>
    [MessageContract]
    public class GetLifecycleByIdRequestV1 : IRequest<GetLifecycleByIdRequestV1, GetLifecycleByIdResponseV1>, ISpaceScoped
    {
        protected GetLifecycleByIdRequestV1() { }

        public GetLifecycleByIdRequestV1(SpaceId spaceId, LifecycleId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public LifecycleId Id { get; set; }
    }
}
