/*
 * Defines the OctopusProject feed type, built either with only its type set or with space, id,
 * name and slug passed to Feed. It offers NotAcquired as its only package acquisition location.
 * Its JSON column type holds no data, so DeepClone returns a new empty instance.
 */
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Feeds;

public class OctopusProjectFeed : Feed
{
    protected OctopusProjectFeed()
        : base(FeedType.OctopusProject)
    {
    }

    public OctopusProjectFeed(SpaceId spaceId, FeedId id, string name, string slug)
        : base(FeedType.OctopusProject, spaceId, id, name, slug)
    {
    }

    protected JsonColumn Json { get; set; } = new JsonColumn();

    public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions =>
    [
        PackageAcquisitionLocation.NotAcquired
    ];

    protected internal class JsonColumn : IDeepCloneable<JsonColumn>
    {
        public JsonColumn DeepClone()
        {
            return new JsonColumn();
        }
    }
}
