// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class UriExtensions
{
    /// <summary>True when no URI is given or its text is blank, so an endpoint's address counts as missing.</summary>
    public static bool IsNullOrEmpty(this Uri? uri) => uri is null || string.IsNullOrWhiteSpace(uri.OriginalString);

    /// <summary>
    /// The address with the relative path joined onto the end of its path, one '/' between them
    /// ("https://host/v2" + "/repo/tags/list" gives "https://host/v2/repo/tags/list"); a leading '/'
    /// does not go back to the host's root. A query in the relative part ("_catalog?n=100") is
    /// kept, after the base's own query when it has one; an empty path leaves a trailing '/'.
    /// </summary>
    public static Uri AddPath(this Uri uri, string path)
    {
        path ??= "";
        var queryStart = path.IndexOf('?');
        var relativePath = queryStart < 0 ? path : path[..queryStart];
        var relativeQuery = queryStart < 0 ? "" : path[(queryStart + 1)..];

        var left = uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + relativePath.TrimStart('/');
        var baseQuery = uri.Query.TrimStart('?');
        var query = baseQuery.Length == 0 ? relativeQuery
            : relativeQuery.Length == 0 ? baseQuery
            : baseQuery + "&" + relativeQuery;

        return new Uri(query.Length == 0 ? left : left + "?" + query);
    }
}
