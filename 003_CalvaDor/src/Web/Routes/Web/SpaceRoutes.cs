/*
 * Builds space links through the SystemRoutes base and takes no constructor arguments.
 */
namespace CalvaDor.Web.Routes.Web
{
    public class SpaceRoutes : SystemRoutes
    {
        public string Show => Route("spaces/{id}");
        
        public string Get => Route("{id}");
    }
}
