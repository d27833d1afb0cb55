/*
 * Asks for a Git-stored project's template parameters and saved values at GitRef, which the
 * handler resolves against ProjectId before reading; the parameter definitions themselves still
 * come from the Platform Hub default branch. All three properties are [Required].
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class GetTemplatedProjectParametersInGitRequest : IRequest<GetTemplatedProjectParametersInGitRequest, GetTemplatedProjectParametersInGitResponse>
{
    public GetTemplatedProjectParametersInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    protected GetTemplatedProjectParametersInGitRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
}
