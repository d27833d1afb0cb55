/*
 * Query message asking for the status of one ephemeral environment within a project, answered by
 * GetEphemeralEnvironmentProjectStatusResponse. It is an IRequest rather than an ICommand and is
 * space-scoped through ISpaceScoped. The environment is identified by Id and the project by
 * ProjectId.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class GetEphemeralEnvironmentProjectStatusRequest : IRequest<GetEphemeralEnvironmentProjectStatusRequest, GetEphemeralEnvironmentProjectStatusResponse>, ISpaceScoped
{
    public GetEphemeralEnvironmentProjectStatusRequest(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Id = id;
    }

    protected GetEphemeralEnvironmentProjectStatusRequest() { }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId Id { get; set; } = null!;
}
