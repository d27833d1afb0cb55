/*
 * Credential details holding a Google audience and service account, both optional, on top of the
 * base credential type.
 */
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources.SmtpConfiguration
{
    public class GoogleSmtpConfigurationResource : SmtpCredentialDetailsResource
    {
        [Optional]
        public string GoogleAudience { get; set; }

        [Optional]
        public string GoogleServiceAccount { get; set; }
    }
}
