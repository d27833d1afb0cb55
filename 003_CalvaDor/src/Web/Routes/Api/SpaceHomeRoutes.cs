/*
 * A system route whose only segment is the space id: ~/api/{spaceId}.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class SpaceHomeRoutes : SystemRoutes
    {
        public string Get => Route("{spaceId}");
    }
}
