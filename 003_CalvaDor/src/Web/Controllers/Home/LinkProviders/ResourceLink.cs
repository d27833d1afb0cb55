/*
 * Holds one home-document link, a name and its address, both fixed after construction.
 */
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Home.LinkProviders;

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
