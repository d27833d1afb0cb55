/*
 * Parses the PriorityTask licence element by taking its valid-to date through the base
 * ExtractValidTo and wrapping it in a PriorityTaskLicenseFeature, so this never returns null.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Features;
using System.Xml.Linq;

namespace Octopus.Core.Features.ServerTasks
{
    public class PriorityTaskLicenseParser : TimeLimitedLicenseParser
    {
        public override LicenseFeatureId Id => PriorityTaskLicenseFeature.LicenseFeatureId;

        public override ILicenseFeature? TryParse(XElement feature)
        {
            return PriorityTaskLicenseFeature.Create(ExtractValidTo(feature));
        }
    }
}
