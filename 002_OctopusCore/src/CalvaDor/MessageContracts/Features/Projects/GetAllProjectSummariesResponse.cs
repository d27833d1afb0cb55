/*
 * Returns a list of project summaries; the constructor keeps the list passed in rather than
 * copying it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The project summaries, sorted by name.
/// </summary>
[MessageContract]
public class GetAllProjectSummariesResponse
{
    protected GetAllProjectSummariesResponse()
    {
    }

    public GetAllProjectSummariesResponse(List<ProjectSummaryResponse> projects)
    {
        ProjectSummaries = projects;
    }

    /// <summary>
    /// Null until set; [Required] flags a missing list, not an empty one.
    /// </summary>
    [Required]
    public List<ProjectSummaryResponse> ProjectSummaries { get; set; } = null!;
}
