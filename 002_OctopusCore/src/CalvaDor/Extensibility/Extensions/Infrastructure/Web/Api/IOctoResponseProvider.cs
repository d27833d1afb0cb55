namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// Supplies the response an extension's endpoint sends back.
/// </summary>
public interface IOctoResponseProvider
{
    OctoResponse Response { get; }
}
