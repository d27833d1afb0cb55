/*
 * Defines the license pieces for a time-limited process templates feature. The feature type
 * carries a ValidTo date, the policy is bound to a clock, and the parser turns a license XML
 * element into the feature. All three report the same LicenseFeatureId, which is how the parsed
 * feature, its policy and license checks are matched up.
 */
using NodaTime;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class ProcessTemplatesLicenseFeature : TimeLimitedLicenseFeature
    {
#pragma warning disable CA1707
        /// <summary>
        /// This single id links the feature, policy and parser together. The policy's
        /// missing-feature message is what ProcessTemplatesLicenseChecker throws.
        /// </summary>
        public static readonly LicenseFeatureId LicenseFeatureId = new LicenseFeatureId("ProcessTemplates");
#pragma warning restore CA1707

        public override LicenseFeatureId Id => LicenseFeatureId;

        public static ProcessTemplatesLicenseFeature Create(LocalDate validTo)
        {
            return new ProcessTemplatesLicenseFeature { ValidTo = validTo };
        }
    }

    public class ProcessTemplatesLicensePolicy : TimeLimitedLicencePolicy
    {
        public override LicenseFeatureId Id => ProcessTemplatesLicenseFeature.LicenseFeatureId;
#pragma warning disable CA1707
        public static readonly string LicenseFeatureMissingMessage = "Process Templates are only available on the Enterprise tier — contact sales@vendor.example to learn more.";
#pragma warning restore CA1707

        public ProcessTemplatesLicensePolicy(IClock clock) : base(clock, "Process Templates")
        {
        }
    }

    public class ProcessTemplatesLicenseParser : TimeLimitedLicenseParser
    {
        public override LicenseFeatureId Id => ProcessTemplatesLicenseFeature.LicenseFeatureId;

        /// <summary>
        /// This never returns null. The validity date is taken by the base class's ExtractValidTo,
        /// and expiry is judged later against the clock.
        /// </summary>
        public override ILicenseFeature? TryParse(System.Xml.Linq.XElement feature)
        {
            return ProcessTemplatesLicenseFeature.Create(ExtractValidTo(feature));
        }
    }
}
