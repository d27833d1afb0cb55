/*
 * Reply carrying an array of ProjectSummary entries for the cross-space project summaries request.
 * Each summary holds a project's identity, display fields, project group, space and tenanted
 * deployment mode. It is marked Experimental like its request.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[Experimental]
[MessageContract]
public class GetAllProjectSummariesAcrossAllSpacesBffResponse
{
    /// <summary>
    /// Keeps the given array as is; the response does no sorting or filtering of its own.
    /// </summary>
    public GetAllProjectSummariesAcrossAllSpacesBffResponse(ProjectSummary[] projects)
    {
        Projects = projects;
    }

    protected GetAllProjectSummariesAcrossAllSpacesBffResponse()
    {
    }

    [Required]
    public ProjectSummary[] Projects { get; set; }

    /// <summary>
    /// Nested, so this summary shape belongs to this response. Its constructor sets every required
    /// field. Description and Logo are left null unless they are set afterwards through their
    /// setters.
    /// </summary>
    public class ProjectSummary
    {
        protected ProjectSummary()
        {
        }

        public ProjectSummary(string id, string name, string slug, bool isDisabled, string projectGroupId, SpaceId spaceId, TenantedDeploymentMode tenantedDeploymentMode)
        {
            Id = id;
            Name = name;
            Slug = slug;
            IsDisabled = isDisabled;
            ProjectGroupId = projectGroupId;
            SpaceId = spaceId;
            TenantedDeploymentMode = tenantedDeploymentMode;
        }

        [Required]
        public string Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        [Required]
        public string Slug { get; set; }

        [Required]
        public bool IsDisabled { get; set; }

        [Optional]
        public string? Logo { get; set; }

        [Required]
        public string ProjectGroupId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public TenantedDeploymentMode TenantedDeploymentMode { get; set; }
    }
}
