/*
 * A feed that sets its type to OctopusProject. Its only acquisition location is NotAcquired, which
 * replaces the base pair of server and execution target.
 */
using Octopus.Core.Packages;
using Newtonsoft.Json;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Feed
{
    public class OctopusProjectFeed : Feed
    {
        [MappingConstructor]
        OctopusProjectFeed()
        {
        }

        [JsonConstructor]
        public OctopusProjectFeed(string spaceId) : base(spaceId)
#pragma warning disable 618
  	    {
            FeedType = FeedType.OctopusProject;
   	    }
#pragma warning restore 618

        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions =>
            new[] { PackageAcquisitionLocation.NotAcquired };
    }
}
