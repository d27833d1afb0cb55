/*
 * System-level user routes under ~/api/users with no space segment, mixing {id} routes with fixed
 * segments such as login, me and invitations.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class UserRoutes : SystemRoutes
    {
        public string Index => Route("users{?skip,take,ids,filter}");

        public string Template => Route("users{/id}{?skip,take,ids,filter}");

        public string Get => Route("users/{id}");

        /// <summary>
        /// returnUrl is optional and is added as a query variable only when supplied.
        /// </summary>
        public string Login => Route("users/login{?returnUrl}");

        public string Logout => Route("users/logout");

        public string Register => Route("users/register");

        public string Me => Route("users/me");

        public string Spaces => Route("users/{id}/spaces");

        public string GetInvitation => Route("users/invitations/{id}");

        public string ExternalUserSearch => Route("users/external-search{?partialName}");

        public string IdentityMetadata => Route("users/identity-metadata");

        public string UserAuthentication => Route("users/authentication/{?userId}");
    }
}
