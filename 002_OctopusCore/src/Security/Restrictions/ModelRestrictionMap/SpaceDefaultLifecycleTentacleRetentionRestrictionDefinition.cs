/*
 * Sets access rules for a space's default lifecycle tentacle retention policy document: anyone may
 * view it, editing needs RetentionAdminister, and creating or deleting it is left to the system
 * alone. The rule is NotScoped, unlike rules elsewhere in this map that narrow their checks to an
 * environment or tenant id, so the edit permission is not tied to any scope value.
 */
using Octopus.Core.Model.Retention;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SpaceDefaultLifecycleTentacleRetentionRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceDefaultLifecycleTentacleRetentionPolicy, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SpaceDefaultLifecycleTentacleRetentionPolicy, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention
                                                          .ViewIsUnrestricted()
                                                          .Edit(Permission.RetentionAdminister)
                                                          .OnlySystemCanCreate()
                                                          .OnlySystemCanDelete(),
                                                        scoping => scoping.NotScoped());
        }
    }
}
