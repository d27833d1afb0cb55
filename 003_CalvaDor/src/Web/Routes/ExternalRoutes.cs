/*
 * Wraps the External user route group so it can be injected as a single object.
 */
using CalvaDor.Web.Routes.External;

namespace CalvaDor.Web.Routes
{
    public class ExternalRoutes
    {
        public ExternalRoutes(UserRoutes userRoutes)
        {
            Users = userRoutes;
        }

        public UserRoutes Users { get; }
    }
}
