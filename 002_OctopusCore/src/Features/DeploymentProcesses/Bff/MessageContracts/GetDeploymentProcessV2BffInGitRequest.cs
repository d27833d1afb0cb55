/*
 * Request contract for reading a Git-stored project's deployment process at a given ref. The
 * handler resolves GitRef before it loads the process.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class GetDeploymentProcessV2BffInGitRequest : IRequest<GetDeploymentProcessV2BffInGitRequest, GetDeploymentProcessV2BffInGitResponse>,
                                                     IRequestMessageContract
{
    protected GetDeploymentProcessV2BffInGitRequest()
    {
    }

    public GetDeploymentProcessV2BffInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    /// <summary>
    /// This is the ref as the caller sent it. The handler turns it into a concrete ref through its
    /// resolver, but only after confirming that the project is stored in Git.
    /// </summary>
    [Required] public GitUnknownRef GitRef { get; set; }
}
