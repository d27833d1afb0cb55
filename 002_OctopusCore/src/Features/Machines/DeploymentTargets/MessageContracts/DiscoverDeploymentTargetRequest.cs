/*
 * Asks for a deployment target to be discovered at a host in a space, answered by
 * DiscoverDeploymentTargetResponse. Port and ProxyId are nullable, so null means they were not
 * given.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class DiscoverDeploymentTargetRequest : IRequest<DiscoverDeploymentTargetRequest, DiscoverDeploymentTargetResponse>, ISpaceScoped
{
    protected DiscoverDeploymentTargetRequest()
    {
    }

    public DiscoverDeploymentTargetRequest(SpaceId spaceId, string host)
    {
        SpaceId = spaceId;
        Host = host;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public string Host { get; set; } = null!;

    [Optional]
    public int? Port { get; set; }

    /// <summary>
    /// Type is a non-nullable enum, so when it is not set it holds the enum's default value rather
    /// than null.
    /// </summary>
    [Optional]
    public DiscoverableEndpointType Type { get; set; }

    [Optional]
    public ProxyId? ProxyId { get; set; }
}
