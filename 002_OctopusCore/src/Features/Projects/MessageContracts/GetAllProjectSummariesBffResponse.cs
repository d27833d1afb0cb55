/*
 * Response listing project summaries for the project-summaries request. Each nested ProjectSummary
 * holds the identifying and display fields of one project. Its constructor fills the required
 * fields, while Description and Logo are optional and are assigned separately.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
[Experimental]
public class GetAllProjectSummariesBffResponse
{
    public GetAllProjectSummariesBffResponse(ProjectSummary[] projects)
    {
        Projects = projects;
    }

    protected GetAllProjectSummariesBffResponse()
    {
    }

    [Required]
    public ProjectSummary[] Projects { get; set; } = null!;

    /// <summary>
    /// Id and ProjectGroupId are plain strings, while SpaceId keeps its typed identifier.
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
        public string Id { get; set; } = null!;

        [Required]
        public string Name { get; set; } = null!;

        [Required]
        public string Slug { get; set; } = null!;

        /// <summary>
        /// Required on a non-nullable bool never fails, since false is a value; an unassigned
        /// summary reports false.
        /// </summary>
        [Required]
        public bool IsDisabled { get; set; }

        [Required]
        public string ProjectGroupId { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public TenantedDeploymentMode TenantedDeploymentMode { get; set; }

        /// <summary>
        /// Not in the constructor, so it stays null unless set afterwards, as does Logo.
        /// </summary>
        [Optional]
        public string? Description { get; set; }

        [Optional]
        public string? Logo { get; set; }
    }
}
