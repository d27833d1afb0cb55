/*
 * Request message that asks for the release snapshot template of a deployment process within a
 * space. Space and process ids are required and set by the public constructor. The release and
 * channel can be added optionally through setters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentProcesses.MessageContracts;

[MessageContract]
public class GetReleaseSnapshotTemplateRequest : IRequest<GetReleaseSnapshotTemplateRequest, GetReleaseSnapshotTemplateResponse>, ISpaceScoped
{
    protected GetReleaseSnapshotTemplateRequest() { }
    
    public GetReleaseSnapshotTemplateRequest(SpaceId spaceId, DeploymentProcessId deploymentProcessId)
    {
        SpaceId = spaceId;
        DeploymentProcessId = deploymentProcessId;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public DeploymentProcessId DeploymentProcessId { get; set; }
    /// <summary>
    /// Neither constructor sets this or Channel, so both stay null unless assigned after
    /// construction.
    /// </summary>
    [Optional] public ReleaseId? ReleaseId { get; set; }
    [Optional] public ChannelId? Channel { get; set; }
}
