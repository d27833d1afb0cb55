/*
 * Base for SMTP credential details; it records only which SmtpCredentialType applies, and
 * subclasses add the fields.
 */
using Octopus.Core.Model.SmtpCredentials;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources.SmtpConfiguration
{
    public class SmtpCredentialDetailsResource
    {
        [Optional]
        public SmtpCredentialType CredentialType { get; set; }
    }
}
