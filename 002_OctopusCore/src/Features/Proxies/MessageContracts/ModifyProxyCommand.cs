/*
 * Carries new values for an existing proxy. The space and proxy id locate it, and name, host and
 * port replace its current values.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class ModifyProxyCommand : ICommand<ModifyProxyCommand, ModifyProxyResponse>, ISpaceScoped
{
    public ModifyProxyCommand(SpaceId spaceId, ProxyId id, string name, string host, int port)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
        Host = host;
        Port = port;
    }

    protected ModifyProxyCommand(){}

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProxyId Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public string Host { get; set; }

    [Required]
    [Range(0, 65535)]
    public int Port { get; set; }

    [Optional]
    public string? ProxyType { get; set; }

    [Optional]
    public string? Username { get; set; }

    /// <summary>
    /// The handler reads HasValue and NewValue from this through null-conditional access, so a
    /// missing password leaves both null.
    /// </summary>
    [Optional]
    public SensitiveValue Password { get; set; }
}
