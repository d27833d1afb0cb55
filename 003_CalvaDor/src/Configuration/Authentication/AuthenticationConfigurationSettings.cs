/*
 * Exposes the authentication settings set, stored under a singleton id, as readable configuration
 * values and as a resource mapping. Two values are reported: trusted redirect URLs and auto-login,
 * both read from the writeable store passed to the base class. Trusted redirect URLs are mapped by
 * hand in both directions, so blank entries are dropped and a null list becomes empty.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Authentication;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Configuration.Authentication
{
    public class AuthenticationConfigurationSettings :
        ConfigurationSettings<AuthenticationConfiguration, AuthenticationConfigResource, IWriteableAuthenticationConfigurationStore>, IAuthenticationConfigurationSettings
    {
        public AuthenticationConfigurationSettings(IWriteableAuthenticationConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
        }

        public override string Id => AuthenticationConfigurationStore.SingletonId;

        public override string ConfigurationSetName => "Authentication";

        public override string Description => "General authentication configuration settings";

        public override IEnumerable<ConfigurationValue> GetConfigurationValues()
        {
            // The URLs are joined with ', '. The third argument is true only when at least one URL
            // is non-blank, so a list of only blanks gives false; for auto-login below it is
            // always true.
            yield return new ConfigurationValue("Octopus.WebPortal.TrustedRedirectUrls", string.Join(", ", ConfigurationDocumentStore.GetTrustedRedirectUrls()), ConfigurationDocumentStore.GetTrustedRedirectUrls().Any(u => !string.IsNullOrWhiteSpace(u)), "Trusted Redirect Urls");
            yield return new ConfigurationValue("Octopus.WebPortal.AutoLoginEnabled", ConfigurationDocumentStore.GetIsAutoLoginEnabled().ToString(), true, "Auto login enabled");
        }

        public override void BuildMappings(IResourceMappingsBuilder builder)
        {
            // Automatic mapping is turned off for TrustedRedirectUrls, and both enrich steps
            // filter out blank entries instead: ['x', '', ' '] becomes ['x'], and null becomes an
            // empty array.
            builder.Map<AuthenticationConfigResource, AuthenticationConfiguration>()
                .DoNotMap(c => c.TrustedRedirectUrls)
                .EnrichResource((config, resource) => { resource.TrustedRedirectUrls = config.TrustedRedirectUrls?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? new string[0]; })
                .EnrichModel((config, resource)  => { config.TrustedRedirectUrls = resource.TrustedRedirectUrls?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? new string[0]; });
        }
    }
}
