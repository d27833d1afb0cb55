/*
 * Carries the settings for configuring a Let's Encrypt certificate and copies them to and from a
 * LetsEncryptConfiguration. UpdateConfiguration writes the settings into an existing
 * configuration, marks it enabled and stamps the current UTC time as the last renewal.
 * FromLetsEncryptConfiguration builds a new argument object back from a stored configuration. The
 * remaining properties identify a paused task, working directory and logging block for the task
 * itself.
 */
using System;
using Octopus.Core.Model.LetsEncrypt;

namespace CalvaDor.Orchestration.ServerTasks.LetsEncrypt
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
        public string LoggingBlockCorrelationId { get; set; }
        public string CertificateThumbprint { get; set; }
        public DateTime CertificateExpiryDate { get; set; }

        /// <summary>
        /// Overwrites the configuration in place with whatever these properties hold, so a property
        /// left null or default here replaces the stored value.
        /// </summary>
        public void UpdateConfiguration(LetsEncryptConfiguration configuration)
        {
            configuration.DnsName = DnsName;
            configuration.RegistrationEmailAddress = RegistrationEmailAddress;
            configuration.HttpsPort = HttpsPort;
            configuration.IPAddress = IPAddress;
            configuration.Path = Path;
            configuration.Enabled = true;
            // The renewal date is the moment this method runs, in UTC, not a value supplied
            // through the arguments.
            configuration.LastRenewDate = DateTime.UtcNow;
            configuration.CertificateThumbprint = CertificateThumbprint;
            configuration.CertificateExpiryDate = CertificateExpiryDate;
            configuration.AcceptLetsEncryptTermsOfService = AcceptLetsEncryptTermsOfService;
        }
        
        /// <summary>
        /// Only DNS name, email, port, IP address, path and terms acceptance are copied. The
        /// thumbprint, expiry date and task-tracking properties stay at their defaults, null
        /// strings and DateTime.MinValue.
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
