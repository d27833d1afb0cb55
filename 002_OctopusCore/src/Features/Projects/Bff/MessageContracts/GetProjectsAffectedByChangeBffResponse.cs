/*
 * Response giving the total count of affected projects, the projects to display as id and name
 * pairs, and how many are hidden.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetProjectsAffectedByChangeBffResponse
{
    [Required]
    public int TotalCount { get; set; }

    [Required]
    public AffectedProject[] DisplayedProjects { get; set; }

    /// <summary>
    /// Each of the three values comes in independently. Nothing here makes DisplayedProjects.Length
    /// plus HiddenProjectsCount equal TotalCount; for example, 10 shown and 2 hidden would only
    /// match a total of 12 if the caller supplies it.
    /// </summary>
    [Required]
    public int HiddenProjectsCount { get; set; }

    public GetProjectsAffectedByChangeBffResponse(int totalCount, AffectedProject[] displayedProjects, int hiddenProjectsCount)
    {
        TotalCount = totalCount;
        DisplayedProjects = displayedProjects;
        HiddenProjectsCount = hiddenProjectsCount;
    }
}
public record AffectedProject(ProjectId Id, string Name);
