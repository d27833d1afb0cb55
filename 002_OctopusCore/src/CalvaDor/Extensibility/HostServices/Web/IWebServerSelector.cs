namespace CalvaDor.Extensibility.HostServices.Web;

/// <summary>
/// Chooses the web server that hosts the portal and API on this node.
/// </summary>
public interface IWebServerSelector
{
    WebServer GetWebServer();
}
