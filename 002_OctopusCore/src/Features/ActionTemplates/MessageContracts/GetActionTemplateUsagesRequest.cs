/*
 * Request contract for the usages of one action template, answered with
 * GetActionTemplateUsagesResponse. The space and template id are required and set by the public
 * constructor. Branch, project, process type and the updates flag are optional and keep their type
 * defaults unless assigned.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateUsagesRequest : IRequest<GetActionTemplateUsagesRequest, GetActionTemplateUsagesResponse>
    {
        /// <summary>
        /// Leaves the required properties unset, so code outside the hierarchy must use the
        /// two-argument constructor.
        /// </summary>
        protected GetActionTemplateUsagesRequest()
        {
        }

        public GetActionTemplateUsagesRequest(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public string Id { get; set; }
        
        [Optional]
        public string? Branch { get; set; }
        
        /// <summary>
        /// A plain bool, so it is false whenever the caller leaves it out.
        /// </summary>
        [Optional]
        public bool WithUpdates { get; set; }

        [Optional]
        public string? Project { get; set; }

        [Optional]
        public ProcessType? Process { get; set; }
    }
}
