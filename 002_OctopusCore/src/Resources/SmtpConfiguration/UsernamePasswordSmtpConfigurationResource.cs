/*
 * Username and password SMTP credentials. SmtpPassword starts as a new SensitiveValue instance
 * rather than null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources.SmtpConfiguration
{
    public class UsernamePasswordSmtpConfigurationResource : SmtpCredentialDetailsResource
    {
        [Optional]
        public string SmtpLogin { get; set; }

        [Optional]
        public SensitiveValue SmtpPassword { get; set; } = new SensitiveValue();
    }
}
