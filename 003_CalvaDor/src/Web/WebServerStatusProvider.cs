/*
 * Mutable holder for the web server's current state and status message.
 */
namespace CalvaDor.Web;

class WebServerStatusProvider : IWebServerStatusProvider
{
    public OctopusWebServerState State { get; set; }
    public string? StatusMessage { get; set; }
}
