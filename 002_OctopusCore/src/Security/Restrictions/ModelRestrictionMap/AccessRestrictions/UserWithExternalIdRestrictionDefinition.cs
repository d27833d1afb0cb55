/*
 * Limits access to UserWithExternalId records, which are keyed by string, to the system runner
 * through the builder's SystemRunnerOnly setting.
 */
using Octopus.Core.Initialization.BuiltIn;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserWithExternalIdRestrictionDefinition
    : SystemDocumentRestrictionDefinition<UserWithExternalId, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<UserWithExternalId, string> restrictionBuilder)
        => restrictionBuilder.SystemRunnerOnly();
}
