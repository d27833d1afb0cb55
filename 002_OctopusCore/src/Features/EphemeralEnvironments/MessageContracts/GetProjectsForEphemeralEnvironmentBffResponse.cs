/*
 * Reply holding a list of project id and name pairs. Unlike its siblings, it has no parameterless
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class GetProjectsForEphemeralEnvironmentBffResponse
{
    public GetProjectsForEphemeralEnvironmentBffResponse(IReadOnlyList<ProjectIdAndName> projects)
    {
        Projects = projects;
    }
    
    [Required]
    public IReadOnlyList<ProjectIdAndName> Projects { get; set; }
}
