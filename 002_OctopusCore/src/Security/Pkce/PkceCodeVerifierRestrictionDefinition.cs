/*
 * Attaches the UserIsPkceCodeVerifierOwnerAndNotGuest check as the only configured restriction on
 * code verifier records. That check lets through system runners and the record's owner when the
 * owner is not the guest user.
 */
using Octopus.Core.Model.Security.Pkce;
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Security.Pkce;

public class PkceCodeVerifierRestrictionDefinition : SystemDocumentRestrictionDefinition<PkceCodeVerifier, PkceCodeVerifierId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<PkceCodeVerifier, PkceCodeVerifierId> restrictionBuilder)
        => restrictionBuilder.AddCustomRestriction<UserIsPkceCodeVerifierOwnerAndNotGuest>();
}
