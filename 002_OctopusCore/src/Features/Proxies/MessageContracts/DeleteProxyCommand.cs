/*
 * Identifies the proxy to delete by its id and the space it belongs to. Both are required and set
 * through the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class DeleteProxyCommand : ICommand<DeleteProxyCommand, DeleteProxyResponse>, ISpaceScoped
{
    public DeleteProxyCommand(SpaceId spaceId, ProxyId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected DeleteProxyCommand(){}

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProxyId Id { get; set; }
}
