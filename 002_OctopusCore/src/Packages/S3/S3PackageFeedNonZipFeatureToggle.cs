/*
 * Feature toggle, slug s3-package-feed-non-zip, that S3PackageFeed checks to choose how it finds a
 * package file in a bucket.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Packages.S3;

public class S3PackageFeedNonZipFeatureToggle : OctopusFeatureToggle
{
    public S3PackageFeedNonZipFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner { get; } = "Modern Deployments Team";

    public override string Slug => "s3-package-feed-non-zip";

    public override NodaTime.Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ1(2025); 
}
