/*
 * Experimental, space-scoped request for a templated project's parameters when the project lives
 * in Git. It has the same shape as the database request plus a required Git reference. The public
 * constructor sets all three values, and its paired response returns definitions and values
 * together.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetTemplatedProjectParametersInGitRequest : IRequest<GetTemplatedProjectParametersInGitRequest, GetTemplatedProjectParametersInGitResponse>, ISpaceScoped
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
