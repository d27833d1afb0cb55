using Newtonsoft.Json.Linq;

namespace Octopus.Core.Resources;

/// <summary>
/// What an event changed, as the API returns it: the document as it stood (its context) and the
/// differences the change made. Either part may be missing.
/// </summary>
public class ChangeDetailsResource
{
    public ChangeDetailsResource(JObject? documentContext, JArray? differences)
    {
        DocumentContext = documentContext;
        Differences = differences;
    }

    public JObject? DocumentContext { get; }

    public JArray? Differences { get; }
}
