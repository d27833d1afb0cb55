namespace Octopus.Core.Auditing.AuditStream;

public class UriValidator
{
    /// <summary>
    /// Accepts only absolute URIs with the http or https scheme; relative paths and other schemes
    /// such as ftp return false.
    /// </summary>
    public static bool IsHttpUri(string uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var createdUri)
               && (createdUri.Scheme == Uri.UriSchemeHttp || createdUri.Scheme == Uri.UriSchemeHttps);
    }
}
