/*
 * Immutable pairing of a link key with its Href, set once through the constructor.
 */
using Octopus.Data.Model;

namespace CalvaDor.Web.Api.Actions
{
    public class ResourceLink
    {
        public ResourceLink(string key, Href url)
        {
            Key = key;
            Url = url;
        }

        public string Key { get; }
        public Href Url { get; }
    }
}
