namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// The endpoints that usage figures are counted over.
/// </summary>
public interface IEndpointMetricContext
{
    IEnumerable<T> GetEndpoints<T>() where T : Endpoint;
}
