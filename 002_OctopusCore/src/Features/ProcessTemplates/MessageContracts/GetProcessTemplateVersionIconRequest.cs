/*
 * A request for the icon of a process template version, located by space, slug and version mask,
 * and answered with GetProcessTemplateVersionIconResponse. Its fields match
 * GetProcessTemplateByVersionMaskRequest one for one, but the two are separate types with
 * different reply types.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateVersionIconRequest : IRequest<GetProcessTemplateVersionIconRequest, GetProcessTemplateVersionIconResponse>
    {
        public GetProcessTemplateVersionIconRequest(SpaceId spaceId, string slug, string versionMask)
        {
            SpaceId = spaceId;
            Slug = slug;
            VersionMask = versionMask;
        }
        protected GetProcessTemplateVersionIconRequest() { }

        [Required]
        public SpaceId? SpaceId { get; set; }
        [Required]
        public string Slug { get; set; } = null!;
        [Required]
        public string VersionMask { get; set; } = null!;
    }
}
