/*
 * Holds a package's id, version and description for display.
 */
namespace Octopus.Portal.Models.Feeds
{
    public class PackageModel
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}
