/*
 * Invalidates external groups held for a username at logout.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IInvalidateUserExternalGroupsOnLogout
    {
        void InvalidateExternalGroups(string username);
    }
}
