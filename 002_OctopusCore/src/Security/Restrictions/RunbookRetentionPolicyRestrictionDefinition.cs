/*
 * Sets the permission rules for a space's default runbook retention policy: anyone may view it,
 * editing needs RetentionAdminister, only the system may create or delete it, and no scope
 * properties restrict it.
 */
using Autofac;
using Octopus.Core.Model.Retention;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions
{
    public class RunbookRetentionPolicyRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceDefaultRunbookRetentionPolicy, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(
                ISpaceRestrictionBuilder<SpaceDefaultRunbookRetentionPolicy, string> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(
                        conventions => conventions.ViewIsUnrestricted()
                                                  .Edit(Permission.RetentionAdminister)
                                                  .OnlySystemCanCreate()
                                                  .OnlySystemCanDelete(),
                        scoping => scoping.NotScoped());
    }
}
