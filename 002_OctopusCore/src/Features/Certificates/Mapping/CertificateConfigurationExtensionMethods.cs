/*
 * Maps a stored certificate configuration to its API resource. Plain fields and last-modified
 * metadata are copied first, then EnrichResource adds the values that need parsing or route
 * resolution. The logger is passed through only to the X509 conversion.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Routes.Api;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;
using Serilog;

namespace Octopus.Core.Features.Certificates.Mapping
{
    static class CertificateConfigurationExtensionMethods
    {
        public static CertificateConfigurationResource ToCertificateConfigurationResource(this CertificateConfiguration source, ILogger logger)
        {
            var metadata = source.GetMetadata();
            var resource = new CertificateConfigurationResource
            {
                Id = source.Id,
                Name = source.Name,
                Thumbprint = source.Thumbprint,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            EnrichResource(source, resource, logger);
            return resource;
        }

        static void EnrichResource(CertificateConfiguration source, CertificateConfigurationResource target, ILogger logger)
        {
            // The signature algorithm is read by converting the configuration to an X509
            // certificate and taking the algorithm's friendly name.
            target.SignatureAlgorithm = source.AsX509Certificate(logger).SignatureAlgorithm.FriendlyName;

            // These links use system-scoped routes, not space-scoped ones, and both Self and
            // PublicCer fill the id template parameter with the source id.
            var configurationRoutes = Route.Api.ForSystem().CertificateConfiguration;
            target.Links = LinkCollection
                .Self(UrlTemplate.Resolve(configurationRoutes.Get, new { id = source.Id }))
                .Add("PublicCer", UrlTemplate.Resolve(configurationRoutes.PublicCer, new { id = source.Id }));
        }
    }
}
