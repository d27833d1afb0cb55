/*
 * Licensing policy that handles an empty effective license key by superseding it with the
 * self-hosted Community Edition key and adding an info message about that edition. When the
 * builder's key is not empty, the builder is left untouched.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedEmptyLicenseMeansCommunityEditionPolicy : ILicensingPolicy
    {
        readonly ICalvaDorInstallationDate calvaDorInstallationDate;

        public SelfHostedEmptyLicenseMeansCommunityEditionPolicy(ICalvaDorInstallationDate calvaDorInstallationDate)
        {
            this.calvaDorInstallationDate = calvaDorInstallationDate;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            if (!resultBuilder.EffectiveLicenseKey.IsEmpty())
            {
                return;
            }

            // TargetsOnly selects a fixed Community Edition variant, unlike the trial policy,
            // which builds its Community Edition key from the existing trial key.
            var communityEdition = LicenseKey.SelfHosted.CommunityEdition.TargetsOnly;

            resultBuilder.SupersedeLicenseKey(communityEdition);

            var info =
                "You are using the Community Edition of CalvaDor. This is free to use forever provided you stay within the " +
                "limitations of this restricted license. If you need more, or just want to help us keep improving Octopus Deploy, " +
                "please visit " + OctoLink.Create("licenseupgrade") + " to purchase a commercial license.";
            // The message is filed under CoreLicenseFeatureId, the same feature id the trial
            // policy uses for its messages.
            resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId, info);
        }
    }
}
