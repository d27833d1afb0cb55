namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// Whether one message bus endpoint is running.
/// </summary>
public class NsbEndpointStatusResource
{
    public string EndpointName { get; set; } = default!;

    public bool IsRunning { get; set; }
}
