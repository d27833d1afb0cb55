/*
 * System-level user role routes under ~/api/userroles, with an optional {/id} in Template.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class UserRoleRoutes : SystemRoutes
    {
        public string Template
            => Route("userroles{/id}{?skip,take,ids,partialName}");

        public string Index
            => Route("userroles{?skip,take,ids,partialName}");

        public string Get => Route("userroles/{id}");
    }
}
