/*
 * Maps the stored Let's Encrypt configuration to its API resource. It copies the certificate, DNS
 * name, HTTPS port, IP address, path and registration details, adds the last-modified metadata,
 * and adds a self link to the system-level configuration route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.LetsEncryptConfigurationMappings
{
    public static class LetsEncryptConfigurationExtensionMethods
    {
        public static LetsEncryptConfigurationResource ToLetsEncryptConfigurationResource(
            this LetsEncryptConfiguration source)
        {
            var metadata = source.GetMetadata();

            // Enabled is the only value passed through the constructor. Every other property is
            // set in the object initializer, which runs after the constructor.
            return new LetsEncryptConfigurationResource(source.Enabled)
            {
                Id = source.Id,
                AcceptLetsEncryptTermsOfService = source.AcceptLetsEncryptTermsOfService,
                CertificateExpiryDate = source.CertificateExpiryDate,
                CertificateThumbprint = source.CertificateThumbprint,
                DnsName = source.DnsName,
                HttpsPort = source.HttpsPort,
                IPAddress = source.IPAddress,
                Path = source.Path,
                RegistrationEmailAddress = source.RegistrationEmailAddress,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().LetsEncryptConfiguration.Template, new { }))
            };
        }
    }
}
