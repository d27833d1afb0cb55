/*
 * Request for a project's variable set read from Git at a given ref. It is the Git counterpart of
 * the database request through the shared IGetProjectVariableSetRequest interface.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables.MessageContracts;

[MessageContract]
public class GetProjectVariableSetInGitRequest: IGetProjectVariableSetRequest, IRequest<GetProjectVariableSetInGitRequest, GetProjectVariableSetInGitResponse>, ISpaceScoped
{
    protected GetProjectVariableSetInGitRequest()
    {
    }
    
    public GetProjectVariableSetInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }
    
    [Required]
    public SpaceId SpaceId { get; set; } = null!;
    
    [Required]
    public ProjectId ProjectId { get; set; } = null!;
    
    /// <summary>
    /// Required here, unlike the optional ref on the preview request; the parameterless constructor
    /// leaves it null.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;
}
