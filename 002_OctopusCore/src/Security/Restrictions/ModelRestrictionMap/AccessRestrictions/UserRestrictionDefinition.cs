/*
 * Sets the restrictions for user records. Self-deletion is blocked, and identity edits obey the
 * self-service setting. Users may view or change themselves; otherwise they need the User
 * permissions and must not be modifying more privileged users.
 */
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserRestrictionDefinition : SystemDocumentRestrictionDefinition<User, UserId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<User, UserId> restrictionBuilder)
    {
        // Create and Delete both require UserEdit. CantModifyMorePrivilegedUsers applies only in
        // the branch taken by non-self access.
        return restrictionBuilder.AddCustomRestriction<CannotDeleteYourselfRestriction>()
            .And(andBuilder =>
                andBuilder.AddCustomRestriction<CanViewOrModifyYourself>()
                    .Or(orBuilder =>
                        orBuilder.AddConventionalRestriction(conventions => conventions
                                .View(Permission.UserView)
                                .Edit(Permission.UserEdit)
                                .Create(Permission.UserEdit)
                                .Delete(Permission.UserEdit))
                            .And()
                            .AddCustomRestriction<CantModifyMorePrivilegedUsers>()))
            .And().AddCustomRestriction<CannotModifyOwnIdentitiesIfSelfServiceIsDisabled>();
    }
}
