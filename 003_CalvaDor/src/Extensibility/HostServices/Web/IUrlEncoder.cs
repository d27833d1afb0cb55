namespace CalvaDor.Extensibility.HostServices.Web;

/// <summary>
/// Encodes and decodes values carried in URLs (branch and tag names in routes, package links).
/// </summary>
public interface IUrlEncoder
{
    string UrlEncode(string value);
    string UrlDecode(string value);
}
