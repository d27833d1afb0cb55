/*
 * Loads special rule contexts and internal principals, either for a team or for a user.
 */
using Octopus.Core.Model.Users;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Schedules
{
    public interface IScheduleUserContextCreator
    {
        ISpecialRuleContext LoadContextForTeam(Team team);
        IOctopusPrincipalInternal LoadPrincipalForTeam(Team team);
        ISpecialRuleContext LoadContextForUser(User user);
        IOctopusPrincipalInternal LoadPrincipalForUser(User user);
    }
}
