/*
 * A request for a published process template by slug and version mask, and its reply. It carries
 * no space or Git ref, yet its reply has the same shape as the space-scoped one: the template
 * resource plus a separate ProcessTemplateVersion string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetPublishedProcessTemplateByVersionMaskRequest : IRequest<GetPublishedProcessTemplateByVersionMaskRequest, GetPublishedProcessTemplateByVersionMaskResponse>
    {
        public GetPublishedProcessTemplateByVersionMaskRequest(string slug, string versionMask)
        {
            Slug = slug;
            VersionMask = versionMask;
        }

        protected GetPublishedProcessTemplateByVersionMaskRequest() { }

        [Required]
        public string Slug { get; set; } = null!;
        
        [Required]
        public string VersionMask { get; set; } = null!;
    }

    [MessageContract]
    public class GetPublishedProcessTemplateByVersionMaskResponse
    {
        public GetPublishedProcessTemplateByVersionMaskResponse(ProcessTemplateResource processTemplate, string processTemplateVersion)
        {
            ProcessTemplate = processTemplate;
            ProcessTemplateVersion = processTemplateVersion;
        }

        protected GetPublishedProcessTemplateByVersionMaskResponse() { }

        [Required]
        public ProcessTemplateResource? ProcessTemplate { get; set; }
        
        /// <summary>
        /// Because it is a string?, a null ProcessTemplateVersion passes the compiler, but
        /// [Required] validation rejects null, empty or whitespace-only text.
        /// </summary>
        [Required]
        public string? ProcessTemplateVersion { get; set; }
    }
}
