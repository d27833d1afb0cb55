// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Collections.Specialized;

namespace Octopus.Shared.Util;

public static class NameValueCollectionExtensions
{
    // Builds the query string that follows the "#/..." route of the web UI: each value of a key
    // becomes its own "key=value" pair (repeated keys, no comma lists), keys and values escaped,
    // pairs joined with '&', no leading '?'.
    public static string ConstructAngularFriendlyQueryString(this NameValueCollection collection)
    {
        var pairs = new List<string>();
        foreach (var key in collection.AllKeys)
        {
            if (key is null)
                continue;
            var values = collection.GetValues(key);
            if (values is null)
                continue;
            foreach (var value in values)
                pairs.Add($"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value ?? string.Empty)}");
        }

        return string.Join("&", pairs);
    }
}
