/*
 * Holds the settings a Let's Encrypt configuration task works with and copies them to and from the
 * stored LetsEncryptConfiguration. FromLetsEncryptConfiguration seeds the arguments from the
 * stored settings. UpdateConfiguration writes them back together with the certificate details.
 */
using System;
using Octopus.Core.Model.LetsEncrypt;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Features.ServerTasks.TaskArguments
{
    public class ConfigureLetsEncryptTaskArguments
    {
        public string RegistrationEmailAddress { get; set; }
        public string DnsName { get; set; }
        public bool AcceptLetsEncryptTermsOfService { get; set; }
        public int HttpsPort { get; set; }
        public string IPAddress { get; set; }
        public string Path { get; set; }
        public string PausedTaskId { get; set; }
        public string WorkingDirectory { get; set; }
        public CorrelationId LoggingBlockCorrelationId { get; set; }
        public string CertificateThumbprint { get; set; }
        public DateTime CertificateExpiryDate { get; set; }

        /// <summary>
        /// Besides copying the fields, it always sets Enabled to true and stamps LastRenewDate with
        /// the current UTC system time, so each call marks the configuration as just renewed. The
        /// certificate thumbprint and expiry date come from these arguments.
        /// </summary>
        public void UpdateConfiguration(LetsEncryptConfiguration configuration)
        {
            configuration.DnsName = DnsName;
            configuration.RegistrationEmailAddress = RegistrationEmailAddress;
            configuration.HttpsPort = HttpsPort;
            configuration.IPAddress = IPAddress;
            configuration.Path = Path;
            configuration.Enabled = true;
            configuration.LastRenewDate = DateTime.UtcNow;
            configuration.CertificateThumbprint = CertificateThumbprint;
            configuration.CertificateExpiryDate = CertificateExpiryDate;
            configuration.AcceptLetsEncryptTermsOfService = AcceptLetsEncryptTermsOfService;
        }

        /// <summary>
        /// Copies only the registration and binding settings. The certificate fields, paused task,
        /// working directory and correlation ID keep their defaults for the caller to fill.
        /// </summary>
        public static ConfigureLetsEncryptTaskArguments FromLetsEncryptConfiguration(LetsEncryptConfiguration letsEncryptConfiguration)
        {
            return new ConfigureLetsEncryptTaskArguments
            {
                DnsName = letsEncryptConfiguration.DnsName,
                RegistrationEmailAddress = letsEncryptConfiguration.RegistrationEmailAddress,
                HttpsPort = letsEncryptConfiguration.HttpsPort,
                IPAddress = letsEncryptConfiguration.IPAddress,
                Path = letsEncryptConfiguration.Path,
                AcceptLetsEncryptTermsOfService = letsEncryptConfiguration.AcceptLetsEncryptTermsOfService
            };
        }
    }
}
