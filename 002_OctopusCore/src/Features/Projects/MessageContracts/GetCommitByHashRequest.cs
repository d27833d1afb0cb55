/*
 * Request for one commit, identified by its hash within a project in a space, answered by
 * GetCommitByHashResponse. All three values are required and are set together by the public
 * constructor, while the protected one leaves them null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetCommitByHashRequest : IRequest<GetCommitByHashRequest, GetCommitByHashResponse>, ISpaceScoped
{
    protected GetCommitByHashRequest()
    {
    }
    
    public GetCommitByHashRequest(SpaceId spaceId, ProjectId projectId, GitCommit hash)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Hash = hash;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitCommit Hash { get; set; } = null!;
}
