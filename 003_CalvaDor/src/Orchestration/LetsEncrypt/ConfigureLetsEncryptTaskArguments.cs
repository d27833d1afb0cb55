/*
 * Carries Let's Encrypt settings between a task and the stored LetsEncryptConfiguration.
 * UpdateConfiguration writes the arguments onto a configuration, and FromLetsEncryptConfiguration
 * builds arguments from one.
 */
using System;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Time;

namespace CalvaDor.Orchestration.LetsEncrypt
{
    public class ConfigureLetsEncryptTaskArguments
    {
        public string RegistrationEmailAddress { get; set; }
        public string DnsName { get; set; }
        public bool AcceptLetsEncryptTermsOfService { get; set; }
        public int HttpsPort { get; set; }
        public string IPAddress { get; set; }
        /// <summary>
        /// PausedTaskId, WorkingDirectory and LoggingBlockCorrelationId are never copied to or from
        /// the configuration; they exist only on the arguments.
        /// </summary>
        public string PausedTaskId { get; set; }
        public string WorkingDirectory { get; set; }
        public string LoggingBlockCorrelationId { get; set; }
        public string CertificateThumbprint { get; set; }
        public DateTime CertificateExpiryDate { get; set; }

        public void UpdateConfiguration(LetsEncryptConfiguration configuration)
        {
            configuration.DnsName = DnsName;
            configuration.RegistrationEmailAddress = RegistrationEmailAddress;
            configuration.HttpsPort = HttpsPort;
            configuration.IPAddress = IPAddress;
            // Applying arguments always marks Let's Encrypt as enabled. It stamps the renew date
            // from DateTime.UtcNow rather than from an injected clock.
            configuration.Enabled = true;
            configuration.LastRenewDate = DateTime.UtcNow;
            configuration.CertificateThumbprint = CertificateThumbprint;
            configuration.CertificateExpiryDate = CertificateExpiryDate;
            configuration.AcceptLetsEncryptTermsOfService = AcceptLetsEncryptTermsOfService;
        }

        public static ConfigureLetsEncryptTaskArguments FromLetsEncryptConfiguration(LetsEncryptConfiguration letsEncryptConfiguration)
        {
            // Only the five user settings are copied here. CertificateThumbprint stays null and
            // CertificateExpiryDate stays DateTime.MinValue, so calling UpdateConfiguration
            // without setting them writes those defaults over the stored certificate details.
            return new ConfigureLetsEncryptTaskArguments
            {
                DnsName = letsEncryptConfiguration.DnsName,
                RegistrationEmailAddress = letsEncryptConfiguration.RegistrationEmailAddress,
                HttpsPort = letsEncryptConfiguration.HttpsPort,
                IPAddress = letsEncryptConfiguration.IPAddress,
                AcceptLetsEncryptTermsOfService = letsEncryptConfiguration.AcceptLetsEncryptTermsOfService
            };
        }
    }
}
