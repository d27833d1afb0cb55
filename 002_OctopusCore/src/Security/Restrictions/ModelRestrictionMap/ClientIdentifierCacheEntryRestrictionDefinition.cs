/*
 * Configures client identifier cache entries in a space with the builder's NoRestrictions instead
 * of conventional permission rules, which completes the restriction setup.
 */
using Octopus.Core.Model.Toggles;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ClientIdentifierCacheEntryRestrictionDefinition : SpaceDocumentRestrictionDefinition<ClientIdentifierCacheEntry, ClientIdentifierCacheEntryId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ClientIdentifierCacheEntry, ClientIdentifierCacheEntryId> restrictionBuilder)
    {
        return restrictionBuilder.NoRestrictions();
    }
}
