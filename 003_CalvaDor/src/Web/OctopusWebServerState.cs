/*
 * Lists the three lifecycle states a web server reports: starting, active and stopping.
 */
namespace CalvaDor.Web;

public enum OctopusWebServerState
{
    Starting,
    Active,
    Stopping
}
