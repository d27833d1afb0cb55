/*
 * System-level space routes under ~/api/spaces; the {/id} in Template adds a /id segment only when
 * an id is given.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class SpaceRoutes : SystemRoutes
    {
        public string Template => Route("spaces{/id}{?name,skip,ids,take,partialName}");

        public string Index
            => Route("spaces{?skip,take,ids,partialName}");

        public string Get => Route("spaces/{id}");
        public string Logo => Route("spaces/{id}/logo{?cb}");
    }
}
