/*
 * Answers whether a user may be created implicitly; true means it is allowed.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IImplicitUserCreationPolicy
    {
        bool CanCreateUser();
    }
}
