namespace CalvaDor.Extensibility.HostServices.Web;

/// <summary>
/// The web settings this server node keeps for itself: where it listens, and whether it sends
/// plain HTTP requests over to HTTPS.
/// </summary>
public class NodeWebPortalConfiguration
{
    public string[] ListenPrefixes { get; set; } = [];

    public bool ForceSSL { get; set; }
}
