/*
 * Declares an instance-level toggle that forces UTF-8 decoding of zip files. It defines no slug,
 * only owner and removal-deadline metadata.
 */
using Octopus.FeatureToggles;
using NodaTime;
namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class ForceUtf8ZipFileDecodingFeatureToggle : InstanceFeatureToggle
    {
        public ForceUtf8ZipFileDecodingFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
    }
}
