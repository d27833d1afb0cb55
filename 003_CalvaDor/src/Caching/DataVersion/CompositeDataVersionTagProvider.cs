/*
 * Joins the tags of several data-version tag providers with '|' in the order given, so tags 'A'
 * and '42' become 'A|42', and no providers yield an empty string.
 */
using System.Linq;

namespace CalvaDor.Caching.DataVersion
{
    public class CompositeDataVersionTagProvider : IDataVersionTagProvider
    {
        private readonly IDataVersionTagProvider[] dataVersionTagProviders;

        public CompositeDataVersionTagProvider(params IDataVersionTagProvider[] dataVersionTagProviders)
        {
            this.dataVersionTagProviders = dataVersionTagProviders;
        }

        public string GetDataVersionTag()
        {
            return string.Join("|", dataVersionTagProviders.Select(provider => provider.GetDataVersionTag()));
        }
    }
}
