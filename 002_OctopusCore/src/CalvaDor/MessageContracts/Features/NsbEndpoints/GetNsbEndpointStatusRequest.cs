namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// Lists whether each message bus endpoint is running.
/// </summary>
[MessageContract]
public class GetNsbEndpointStatusRequest : IRequest<GetNsbEndpointStatusRequest, GetNsbEndpointStatusResponse>, ISystemScoped
{
}
