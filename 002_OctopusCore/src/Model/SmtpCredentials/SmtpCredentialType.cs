/*
 * String tiny type naming the credential kinds, compared without regard to case. Its three values
 * match the keys in SmtpCredentialDetailsJsonConverter.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Model.SmtpCredentials;

public class SmtpCredentialType : CaseInsensitiveStringTinyType
{
    public static readonly SmtpCredentialType UsernamePassword = new("UsernamePassword");
    public static readonly SmtpCredentialType GoogleOAuth = new("GoogleOAuth");
    public static readonly SmtpCredentialType AzureOAuth = new("AzureOAuth");

    public SmtpCredentialType(string value) : base(value)
    {
    }
}
