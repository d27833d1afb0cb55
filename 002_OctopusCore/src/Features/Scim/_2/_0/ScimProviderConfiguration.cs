/*
 * Decides whether SCIM requests for a given identity provider may proceed.
 * EnsureScimIsEnabledForProvider reads the per-provider SCIM setting from the matching
 * configuration store and also requires the global SCIM feature toggle. It then checks the
 * license, and it throws at the first check that fails.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Scim.FeatureToggles;
using Octopus.Core.Features.Scim.Licensing;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Authentication.AzureAD.Configuration;
using CalvaDor.Extensibility.Authentication.Okta.Configuration;
using Octopus.TinyTypes;
using Serilog;

namespace Octopus.Core.Features.Scim._2._0
{
    public class ScimProviderConfiguration : IScimProviderConfiguration
    {
        private ILicenseChecker LicenseChecker;
        private ScimFeatureToggle ScimFeatureToggle;
        private IAzureADConfigurationStore AzureADConfigurationStore;
        private IOktaConfigurationStore OktaConfigurationStore;
        private ILogger Logger;

        public ScimProviderConfiguration(ILicenseChecker licenseChecker, ScimFeatureToggle scimFeatureToggle, IAzureADConfigurationStore azureADConfigurationStore, IOktaConfigurationStore oktaConfigurationStore, ILogger logger)
        {
            LicenseChecker = licenseChecker;
            ScimFeatureToggle = scimFeatureToggle;
            AzureADConfigurationStore = azureADConfigurationStore;
            OktaConfigurationStore = oktaConfigurationStore;
            Logger = logger;
        }

        public void EnsureScimIsEnabledForProvider(IdentityProviderName provider)
        {
            var scimEnabled = false;

            // Only the two known provider names read a stored setting; any other provider keeps
            // false and is rejected below.
            if (provider.Value == IdentityProviderName.EntraIdProviderName)
            {
                scimEnabled = AzureADConfigurationStore.GetScimEnabled();
            }
            else if (provider.Value == IdentityProviderName.OktaProviderName)
            {
                scimEnabled = OktaConfigurationStore.GetScimEnabled();
            }

            // The toggle and the provider setting are checked before the license, so a disabled
            // provider gets NotSupportedException even when the license is missing.
            if (!ScimFeatureToggle.IsEnabled || !scimEnabled)
            {
                throw new System.NotSupportedException("The '" + provider.Value + "' provider is not enabled.");
            }

            EnsureScimIsLicensed();
        }

        private void EnsureScimIsLicensed()
        {
            if (LicenseChecker.CanUseFeature<ScimLicenseFeature>())
            {
                return;
            }

            // The warning is logged before throwing, so a license refusal shows in the log as well
            // as in the returned error.
            Logger.Warning("The SCIM feature is not currently enabled by the license");
            throw new DomainException($"Your license does not include {ScimLicenseFeature.LicenseFeatureId}. Please contact sales@vendor.example.");
        }
    }
}
