/*
 * Restriction definition for support request documents in the system partition. The builder
 * configures it with NoRestrictions, so this definition places no limit on access to them.
 */
using Octopus.Core.Model.SupportRequests;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Security.Restrictions
{
    public class SupportRequestRestriction : SystemDocumentRestrictionDefinition<SupportRequest, SupportRequestId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SupportRequest, SupportRequestId> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}
