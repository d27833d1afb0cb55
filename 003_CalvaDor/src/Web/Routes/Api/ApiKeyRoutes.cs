/*
 * Builds the API key template nested under a user id, with an optional key id and paging.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class ApiKeyRoutes : SystemRoutes
    {
        public string Template => Route("users/{userId}/apikeys{/id}{?skip,take}");
    }
}
