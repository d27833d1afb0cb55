namespace CalvaDor.Extensibility.HostServices.Web;

/// <summary>
/// Reads the web portal settings that all server nodes share, and this node's own.
/// </summary>
public interface IWebPortalConfigurationStore
{
    NodeWebPortalConfiguration GetCurrentNodeWebPortalConfiguration();

    string? GetCorsWhitelist();

    WebServer GetWebServer();

    /// <summary>
    /// The proxies whose forwarded-for headers are believed; entries may be blank.
    /// </summary>
    string?[] GetTrustedProxies();
}
