/*
 * A request and reply pair for finding a process template by slug and version mask within a space,
 * rather than on a Git ref. The reply pairs the template resource with a separate
 * ProcessTemplateVersion string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateByVersionMaskRequest : IRequest<GetProcessTemplateByVersionMaskRequest, GetProcessTemplateByVersionMaskResponse>
    {
        public GetProcessTemplateByVersionMaskRequest(SpaceId spaceId, string slug, string versionMask)
        {
            SpaceId = spaceId;
            Slug = slug;
            VersionMask = versionMask;
        }
        protected GetProcessTemplateByVersionMaskRequest() { }

        /// <summary>
        /// SpaceId is nullable, so an instance built by the protected constructor has none until it
        /// is set, while the public constructor takes a non-null one.
        /// </summary>
        [Required]
        public SpaceId? SpaceId { get; set; }
        [Required]
        public string Slug { get; set; } = null!;
        [Required]
        public string VersionMask { get; set; } = null!;
    }

    [MessageContract]
    public class GetProcessTemplateByVersionMaskResponse
    {
        public GetProcessTemplateByVersionMaskResponse(ProcessTemplateResource processTemplate, string processTemplateVersion)
        {
            ProcessTemplate = processTemplate;
            ProcessTemplateVersion = processTemplateVersion;
        }
        protected GetProcessTemplateByVersionMaskResponse() { }

        [Required]
        public ProcessTemplateResource? ProcessTemplate { get; set; }
        /// <summary>
        /// Typed string? yet marked [Required], so DataAnnotations validation rejects null, empty
        /// or whitespace-only text even though the compiler allows null.
        /// </summary>
        [Required]
        public string? ProcessTemplateVersion { get; set; }
    }
}
