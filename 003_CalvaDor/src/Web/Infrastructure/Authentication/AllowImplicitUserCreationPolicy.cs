/*
 * Lets users be created implicitly, in every case.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class AllowImplicitUserCreationPolicy : IImplicitUserCreationPolicy
    {
        public bool CanCreateUser()
        {
            return true;
        }
    }
}
