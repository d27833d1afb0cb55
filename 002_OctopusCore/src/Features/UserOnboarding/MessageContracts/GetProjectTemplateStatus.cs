/*
 * Request and response contracts for the status of a project template. The template is identified
 * by its slug and a git ref. The response answers with three flags: whether the template has
 * steps, whether it has published versions, and whether it has been shared to spaces. The request
 * also implements ISystemScoped.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.UserOnboarding.MessageContracts
{
    [MessageContract]
    public class GetProjectTemplateStatusRequest : IRequest<GetProjectTemplateStatusRequest, GetProjectTemplateStatusResponse>, ISystemScoped
    {
        /// <summary>
        /// This constructor is protected and leaves both required properties null. Outside code
        /// must use the two-argument constructor, which sets Slug and GitRef.
        /// </summary>
        protected GetProjectTemplateStatusRequest()
        {
        }

        public GetProjectTemplateStatusRequest(ProjectTemplateSlug slug, GitUnknownRef gitRef)
        {
            Slug = slug;
            GitRef = gitRef;
        }

        [Required]
        public ProjectTemplateSlug Slug { get; set; } = null!;
        [Required]
        public GitUnknownRef GitRef { get; set; } = null!;
    }
    
    [MessageContract]
    public class GetProjectTemplateStatusResponse
    {
        public GetProjectTemplateStatusResponse(bool hasSteps, bool hasPublishedVersions, bool hasSharedToSpaces)
        {
            HasSteps = hasSteps;
            HasPublishedVersions = hasPublishedVersions;
            HasSharedToSpaces = hasSharedToSpaces;
        }

        [Required]
        public bool HasSteps { get; set; }
        [Required]
        public bool HasPublishedVersions { get; set; }
        [Required]
        public bool HasSharedToSpaces { get; set; }
    }
}
