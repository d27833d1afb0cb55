/*
 * Defines the system-scoped counterpart of the disable command. It names one endpoint to enable,
 * pairs with EnableNsbEndpointResponse, and carries only the endpoint name.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// Starts the named message bus endpoint.
/// </summary>
[MessageContract]
public class EnableNsbEndpointCommand : ICommand<EnableNsbEndpointCommand, EnableNsbEndpointResponse>, ISystemScoped
{
    protected EnableNsbEndpointCommand()
    {
    }

    public EnableNsbEndpointCommand(string endpointName)
    {
        EndpointName = endpointName;
    }

    [Required]
    public string EndpointName { get; set; } = default!;
}
