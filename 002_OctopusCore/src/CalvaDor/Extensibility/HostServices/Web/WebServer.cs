namespace CalvaDor.Extensibility.HostServices.Web;

/// <summary>
/// The web server that hosts the portal and API: IIS and HTTP.sys on Windows, Kestrel anywhere.
/// </summary>
public enum WebServer
{
    Kestrel,
    HttpSys,
    IIS
}
