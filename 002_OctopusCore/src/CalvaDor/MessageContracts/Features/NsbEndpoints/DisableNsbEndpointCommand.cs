/*
 * Defines a system-scoped command that names one message bus endpoint to disable. It pairs with
 * DisableNsbEndpointResponse, and the endpoint name is the only data it carries.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// Stops the named message bus endpoint.
/// </summary>
[MessageContract]
public class DisableNsbEndpointCommand : ICommand<DisableNsbEndpointCommand, DisableNsbEndpointResponse>, ISystemScoped
{
    protected DisableNsbEndpointCommand()
    {
    }

    public DisableNsbEndpointCommand(string endpointName)
    {
        EndpointName = endpointName;
    }

    [Required]
    public string EndpointName { get; set; } = default!;
}
