// Missing class of this program (Octopus.Core.Resources), written from its callers: the names of the HTTP API's headers, cookies, query values and schema versions.
namespace Octopus.Core.Resources;

/// <summary>
/// Names the HTTP API uses on the wire. Shown in this repository: "X-Octopus-ApiKey" (the API key
/// header), "X-NuGet-ApiKey" (read beside it by the key locator), the "ApiKey" query value the key
/// locator reads first, and schema version "3.0.0" (the home resource's API version). The others
/// follow the X-Octopus-* form of the shown header names.
/// </summary>
public static class ApiConstants
{
    public const string CurrentApiSchemaVersion = "3.0.0";
    public const string SupportedApiSchemaVersionMin = "3.0.0";

    public const string ApiKeyHttpHeaderName = "X-Octopus-ApiKey";
    public const string ApiKeyQueryName = "ApiKey";
    public const string NugetApiKeyHeaderName = "X-NuGet-ApiKey";

    public const string OctopusUserAgentHeaderName = "X-Octopus-User-Agent";
    public const string OctopusDataVersionHeaderName = "X-Octopus-Data-Version";
    public const string OctopusAuthorizationHashHeaderName = "X-Octopus-Authorization-Hash";
    public const string OctopusCacheETag = "X-Octopus-Cache-ETag";
    public const string OctopusNode = "X-Octopus-Node";
    public const string AntiforgeryTokenHttpHeaderName = "X-Octopus-Antiforgery-Token";

    public const string AuthenticationCookiePrefix = "OctopusAuthentication";
    public const string AntiforgeryTokenCookiePrefix = "OctopusAntiforgeryToken";

    /// <summary>HTTP method names as a request carries them.</summary>
    public static class Methods
    {
        public const string Get = "GET";
        public const string Head = "HEAD";
        public const string Put = "PUT";
        public const string Post = "POST";
    }
}
