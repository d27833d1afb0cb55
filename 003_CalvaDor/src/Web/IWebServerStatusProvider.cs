/*
 * Contract holding the web server's current state and status message, both readable and settable.
 */
namespace CalvaDor.Web;

public interface IWebServerStatusProvider
{
    OctopusWebServerState State { get; set; }
    string StatusMessage { get; set; }
}
