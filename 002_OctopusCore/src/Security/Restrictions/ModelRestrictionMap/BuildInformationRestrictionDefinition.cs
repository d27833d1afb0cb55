/*
 * Maps build information records to feed and build-information permissions within a space, with no
 * scoping.
 */
using Octopus.Core.Model.Packages;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class BuildInformationRestrictionDefinition : SpaceDocumentRestrictionDefinition<BuildInformationPersistenceModel, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<BuildInformationPersistenceModel, string> restrictionBuilder)
        {
            // Create and update use different permissions: pushing a record needs
            // BuildInformationPush, while changing or deleting an existing one needs
            // BuildInformationAdminister; reading needs FeedView.
            return restrictionBuilder
                .AddConventionalRestriction(
                    convention => convention
                        .View(Permission.FeedView)
                        .Edit(Permission.BuildInformationAdminister)
                        .Create(Permission.BuildInformationPush)
                        .Delete(Permission.BuildInformationAdminister),
                    scoping => scoping.NotScoped());
        }
    }
}
