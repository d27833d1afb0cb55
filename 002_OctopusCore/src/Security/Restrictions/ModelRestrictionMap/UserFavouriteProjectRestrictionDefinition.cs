/*
 * Restricts favourite-project records within a space using only the custom restriction
 * CanViewOrModifyYourOwnFavouriteProjects, which the builder resolves by type.
 */
using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class UserFavouriteProjectRestrictionDefinition : SpaceDocumentRestrictionDefinition<UserFavouriteProject, UserFavouriteProjectId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<UserFavouriteProject, UserFavouriteProjectId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<CanViewOrModifyYourOwnFavouriteProjects>();
        }
    }
}
