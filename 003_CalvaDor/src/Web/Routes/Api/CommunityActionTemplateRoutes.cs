/*
 * Builds system-level routes for community action templates; the installation and
 * installed-template routes take the target space as a spaceId path segment.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class CommunityActionTemplateRoutes : SystemRoutes
    {
        public string Template => Route("communityactiontemplates{/id}{?skip,take,ids}");
        public string Get => Route("communityactiontemplates/{id}");
        public string Index => Route("communityactiontemplates{?skip,take,ids}");
        public string InstalledTemplate => Route("communityactiontemplates/{id}/actiontemplate/{spaceId}");
        public string Logo => Route("communityactiontemplates/{id}/logo{?cb}");
        public string Installation => Route("communityactiontemplates/{id}/installation/{spaceId}");
    }
}
