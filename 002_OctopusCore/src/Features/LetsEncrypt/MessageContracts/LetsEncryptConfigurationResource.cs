using CalvaDor.MessageContracts;
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.LetsEncrypt;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{ 
    [MessageContract]
    public class LetsEncryptConfigurationResource : Resource
    {
        protected LetsEncryptConfigurationResource()
        {
        }

        /// <summary>
        /// Only Enabled is set here; the other settings are filled by property setters and may stay
        /// null.
        /// </summary>
        public LetsEncryptConfigurationResource(bool enabled)
        {
            Enabled = enabled;
        }

        /// <summary>
        /// Required, so a resource always states whether the integration is on, unlike the nullable
        /// settings below.
        /// </summary>
        [Required]
        public bool Enabled { get; set; }

        /// <summary>
        /// The email address to use when registering with Let's Encrypt.
        /// </summary>
        [Optional]
        public string? RegistrationEmailAddress { get; set; }

        /// <summary>
        /// The DNS name used for the domain validation and the generated certificate.
        /// </summary>
        [Optional]
        public string? DnsName { get; set; }

        /// <summary>
        /// The TCP port used on the validation service and in HTTPS responses.
        /// </summary>
        [Optional]
        public int? HttpsPort { get; set; }

        /// <summary>
        /// The IP address used by the local validation service.
        /// </summary>
        [Optional]
        public string? IPAddress { get; set; }

        /// <summary>
        /// Whether or not the user has accepted Let's Encrypt's Terms of Service.
        /// </summary>
        [Optional]
        public bool? AcceptLetsEncryptTermsOfService { get; set; }

        /// <summary>
        /// The date that the Let's Encrypt certificate expires.
        /// </summary>
        [Optional]
        public DateTime? CertificateExpiryDate { get; set; }

        /// <summary>
        /// The thumbprint of the certificate.
        /// </summary>
        [Optional]
        public string? CertificateThumbprint { get; set; }

        /// <summary>
        /// The URL path to use when responding to HTTP challenges initiated by Let's Encrypt.
        /// </summary>
        [Optional]
        public string? Path { get; set; }
    }
}
