/*
 * Registers the system-scoped, read-only HTTP routes for the installation's certificate
 * configuration: a paged list, lookups by ID and a public .cer download. Each route builds a
 * descriptor through chained With calls that attach description text, paging, rules and link
 * templates.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class CertificateConfigurationNancyModule : OctopusNancyModule
    {
        public CertificateConfigurationNancyModule() : base(RouteScoping.System)
        {
            // The only static ID handed to FilterModelsByStaticIdsRule is
            // CertificateConfiguration.GlobalId, and "Id" is the ordering key given to Index.
            Get["/configuration/certificates"] = () => Index<CertificateConfiguration, CertificateConfigurationResource>("Id", false)
                .WithDescription("Lists all of the X509 certificates in the current Octopus Deploy installation.")
                .WithDefaultItemsPerPage()
                .WithRule(new FilterModelsByStaticIdsRule(new[] { CertificateConfiguration.GlobalId }))
                .WithLinkTemplate<IndexResponseDescriptor<CertificateConfiguration, CertificateConfigurationResource>, CertificateConfigurationRoutes>(r => r.Index);

            // This regex matches only the segment certificate-global, in any letter case.
            // CertificatesNancyModule's lookup route rejects that same value with a negative
            // lookahead, so the two modules split /certificates/{x} between them.
            Get["/certificates/(?<id>(?i)^(certificate-global))"] = () => Load<CertificateConfiguration, CertificateConfigurationResource>()
                .WithDescription("Gets a certificate by ID.")
                .WithRule(new IncludesDynamicContentRule());

            Get["/configuration/certificates/{id}"] = () => Load<CertificateConfiguration, CertificateConfigurationResource>()
                .WithDescription("Gets a certificate by ID.")
                .WithRule(new IncludesDynamicContentRule());

            Get["/configuration/certificates/{id}/public-cer"] = () => CustomAction<CertificateConfigurationResource, CertificatePublicCerDownloadAction>()
                .WithDescription("Downloads the public portion of the certificate in .cer format");
        }
    }
}
