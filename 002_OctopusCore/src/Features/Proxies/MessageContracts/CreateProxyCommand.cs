/*
 * Carries the data for creating a proxy in a space. Name, host and port are required and set
 * through the public constructor, while type, username and password are optional properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class CreateProxyCommand : ICommand<CreateProxyCommand, CreateProxyResponse>, ISpaceScoped
{
    public CreateProxyCommand(SpaceId spaceId, string name, string host, int port)
    {
        SpaceId = spaceId;
        Name = name;
        Host = host;
        Port = port;
    }

    protected CreateProxyCommand(){}

    [Required]
    public SpaceId SpaceId { get; set; }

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

    [Optional]
    public SensitiveValue? Password { get; set; }
}
