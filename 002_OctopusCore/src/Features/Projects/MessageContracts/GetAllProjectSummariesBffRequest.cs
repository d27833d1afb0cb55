/*
 * Request for summaries of the projects in one space, answered by
 * GetAllProjectSummariesBffResponse. The space is the only required input. Every filter is
 * optional, is set through its property after construction, and carries a description for callers.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
[Experimental]
public class GetAllProjectSummariesBffRequest : IRequest<GetAllProjectSummariesBffRequest, GetAllProjectSummariesBffResponse>
{
    protected GetAllProjectSummariesBffRequest()
    {
    }

    public GetAllProjectSummariesBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// Nullable, so leaving it unset is distinct from passing false.
    /// </summary>
    [Optional]
    [Description("Flag indicating to filter for only version controlled projects")]
    public bool? IsVersionControlled { get; set; }
    
    [Optional]
    [Description("Filter results if name contains")]
    public string? FilterByName { get; set; }
    
    /// <summary>
    /// Starts as an empty array rather than null, so code reading it can enumerate it without a
    /// null check.
    /// </summary>
    [Optional]
    [Description("A set of Project IDs to retrieve ProjectSummaries for. Example: Project-101,Project-201")]
    public string[] Ids { get; set; } = [];
    
    [Optional]
    [Description("Filter results to projects in group")]
    public string? FilterByProjectGroup { get; set; }
    
    [Optional]
    [Description("Filter results to projects not in group")]
    public string? FilterByExcludedProjectGroup { get; set; }
    
    [Optional]
    [Description("Filter results to projects with lifecycle")]
    public string? FilterByLifecycle { get; set; }
    
    [Optional]
    [Description("Filter results to projects with out lifecycle")]
    public string? FilterByExcludedLifecycle { get; set; }
}
