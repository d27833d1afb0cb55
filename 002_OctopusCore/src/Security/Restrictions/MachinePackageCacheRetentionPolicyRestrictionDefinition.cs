/*
 * Declares, through the restriction builder, no restrictions for the space's default machine
 * package cache retention policy document, which has a string key.
 */
using Octopus.Core.Model.Retention;

namespace Octopus.Core.Security.Restrictions;

public class MachinePackageCacheRetentionPolicyRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceDefaultMachinePackageCacheRetentionPolicy, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SpaceDefaultMachinePackageCacheRetentionPolicy, string> restrictionBuilder)
    {
        return restrictionBuilder
            .NoRestrictions();
    }
}
