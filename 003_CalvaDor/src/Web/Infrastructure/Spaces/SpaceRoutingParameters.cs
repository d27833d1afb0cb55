/*
 * Holds the name of the route parameter that carries the base space id.
 */
namespace CalvaDor.Web.Infrastructure.Spaces
{
    public static class SpaceRoutingParameters
    {
        public static string BaseSpaceIdParameterName => "baseSpaceId";
    }
}
