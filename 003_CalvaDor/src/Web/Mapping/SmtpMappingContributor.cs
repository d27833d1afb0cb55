/*
 * Registers the mapping between SmtpConfigurationResource and the SmtpConfiguration model. The
 * password is left out of automatic mapping and handled by hand in both directions. Inbound,
 * EnrichModel prefers NewSmtpPassword, then SmtpPassword.NewValue, and clears the password only
 * when the resource reports no value. Outbound, EnrichResource adds a self link from the SMTP
 * configuration route and assigns the stored password to the resource.
 */
using Octopus.Core.Model.Smtp;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Mappings;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Mapping
{
    public class SmtpMappingContributor : IContributeMappings
    {
        private readonly SmtpConfigurationRoutes smtpConfigurationRoutes;

        public SmtpMappingContributor(SmtpConfigurationRoutes smtpConfigurationRoutes)
        {
            this.smtpConfigurationRoutes = smtpConfigurationRoutes;
        }

        public void BuildMappings(IResourceMappingsBuilder builder)
        {
            builder
                .Map<SmtpConfigurationResource, SmtpConfiguration>()
                .DoNotMap(x => x.SmtpPassword)
                .EnrichModel((smtp, resource) =>
                {
                    // Example: NewSmtpPassword "a" wins even when SmtpPassword.NewValue is "b". If
                    // both are blank but SmtpPassword.HasValue is true, the model keeps its
                    // existing password.
                    if (!string.IsNullOrWhiteSpace(resource.NewSmtpPassword))
                        smtp.SmtpPassword = resource.NewSmtpPassword;
                    else if (!string.IsNullOrWhiteSpace(resource.SmtpPassword.NewValue))
                        smtp.SmtpPassword = resource.SmtpPassword.NewValue;
                    else if (!resource.SmtpPassword.HasValue)
                        smtp.SmtpPassword = null; // Explicitly unset
                })
                .EnrichResource((smtp, resource) =>
                {
                    // The route template takes no parameters, so an empty anonymous object is
                    // passed.
                    resource.Links = LinkCollection
                        .Self(UrlTemplate.Resolve(smtpConfigurationRoutes.Template,
                            new { }));
                    resource.SmtpPassword = smtp.SmtpPassword;
                });
        }
    }
}
