/*
 * Request message asking for the projects of one lifecycle within a space. It names
 * GetProjectsByLifecycleResponse as its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetProjectsByLifecycleRequest : IRequest<GetProjectsByLifecycleRequest, GetProjectsByLifecycleResponse>, ISpaceScoped
    {
        protected GetProjectsByLifecycleRequest() { }

        /// <summary>
        /// Both required values, the space and the lifecycle id, are set here. The protected
        /// constructor leaves them unset.
        /// </summary>
        public GetProjectsByLifecycleRequest(SpaceId spaceId, LifecycleId id)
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
