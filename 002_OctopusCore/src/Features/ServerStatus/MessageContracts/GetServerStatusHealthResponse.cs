/*
 * Response contract wrapping one ServerStatusHealthResource. The public constructor sets it; after
 * the protected parameterless constructor the property stays null until assigned, despite its
 * null! initializer.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Contains the current status of CalvaDor cluster settings.")]
public class GetServerStatusHealthResponse
{
    protected GetServerStatusHealthResponse()
    {
    }

    public GetServerStatusHealthResponse(ServerStatusHealthResource serverStatusHealth)
    {
        ServerStatusHealth = serverStatusHealth;
    }

    [Required]
    public ServerStatusHealthResource ServerStatusHealth { get; set; } = null!;
}
