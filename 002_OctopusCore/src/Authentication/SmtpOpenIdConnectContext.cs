/*
 * Token-request context for SMTP. "smtp" is the only allowed, default and requested subject key
 * and is also the context type. The token generator uses the audience when it is non-empty.
 */
using System.Collections.Generic;

namespace Octopus.Core.Authentication;

public class SmtpOpenIdConnectContext : OpenIdConnectContext
{
    static readonly string SmtpKey = "smtp";
    static readonly string[] SmtpKeys = [SmtpKey];

    public SmtpOpenIdConnectContext(string audience)
        : base(new OidcSubjectGenerator.SubjectKeyConfig(SmtpKeys, SmtpKeys))
    {
        Audience = audience;
    }

    public string Audience { get; }

    public override IEnumerable<string> RequestedSubjectKeys => SmtpKeys;
    public override string ContextType => SmtpKey;
}
