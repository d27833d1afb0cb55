/*
 * Paged request for a project's template values. It adds space and project ids, optional template
 * and environment filters, and Skip and Take paging to what TemplateValueFilter supplies. Skip and
 * Take carry pagination validator and description attributes as well as Required, matching the
 * IPaginationRequest it implements.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetProjectTemplateValuesForProjectBffRequest
    : TemplateValueFilter,
        IRequest<GetProjectTemplateValuesForProjectBffRequest, GetProjectTemplateValuesForProjectBffResponse>, IPaginationRequest
{
    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// Optional and without an initializer, so it keeps its type's default value when nothing sets
    /// it.
    /// </summary>
    [Optional]
    public ActionTemplateParameterId FilterByTemplateId { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }

    /// <summary>
    /// Starts as an empty array, so unless something sets it, reading it gives no environments
    /// rather than null.
    /// </summary>
    [Optional]
    public DeploymentEnvironmentId[] FilterByEnvironments { get; set; } = [];

    public GetProjectTemplateValuesForProjectBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    /// <summary>
    /// Protected and empty, leaving SpaceId and ProjectId unset for derived types.
    /// </summary>
    protected GetProjectTemplateValuesForProjectBffRequest()
    {
    }
}
