/*
 * Declares the user session access rules as two alternatives joined with Or. The ownership check
 * lets users view and update their own sessions. The conventional rule lets holders of user-view
 * or user-edit view or edit sessions, and leaves creation and deletion to the system alone.
 */
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserSessionRestrictionDefinition : SystemDocumentRestrictionDefinition<UserSession, UserSessionId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<UserSession, UserSessionId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddCustomRestriction<
                CanOnlyModifyYourOwnUserSession>()

            .Or(builder => builder.AddConventionalRestriction(c =>
                c.View(Permission.UserView)
            .Edit(Permission.UserEdit)
            .OnlySystemCanCreate() // disallow for everyone else
            .OnlySystemCanDelete())); // disallow for everyone else
    }
}
