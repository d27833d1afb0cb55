/*
 * Summary of a feed package: id, name, latest version as text, description and resource links.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Feeds
{
    public class PackageDescriptionResource : IResource
    {
        public string Id { get; set; }
        public LinkCollection Links { get; set; }
        public string Name { get; set; }
        public string LatestVersion { get; set; }
        public string Description { get; set; }
    }
}
