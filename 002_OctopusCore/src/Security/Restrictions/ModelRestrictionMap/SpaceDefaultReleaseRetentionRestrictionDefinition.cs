/*
 * Gives a space's default lifecycle release retention policy the same rules as its tentacle
 * retention counterpart: viewing is open to anyone, editing needs RetentionAdminister, and only
 * the system may create or delete the document. The single conventional rule is NotScoped, so the
 * edit check does not depend on any environment or tenant value.
 */
using Octopus.Core.Model.Retention;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SpaceDefaultReleaseRetentionRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceDefaultLifecycleReleaseRetentionPolicy, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SpaceDefaultLifecycleReleaseRetentionPolicy, string> restrictionBuilder)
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
