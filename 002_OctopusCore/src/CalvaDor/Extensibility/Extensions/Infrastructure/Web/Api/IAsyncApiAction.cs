namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// An extension's API endpoint: it answers one request with a response, or with a response provider.
/// </summary>
public interface IAsyncApiAction
{
    Task<IOctoResponseProvider> ExecuteAsync(IOctoRequest request);
}
