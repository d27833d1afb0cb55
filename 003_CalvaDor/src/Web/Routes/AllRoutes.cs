/*
 * Holds the API, web and external route sets together, each supplied once through the constructor
 * and exposed read-only.
 */
namespace CalvaDor.Web.Routes
{
    public class AllRoutes
    {
        public AllRoutes(ApiRoutes apiRoutes, WebRoutes webRoutes, ExternalRoutes externalRoutes)
        {
            Api = apiRoutes;
            Web = webRoutes;
            External = externalRoutes;
        }

        public ApiRoutes Api { get; }
        public WebRoutes Web { get; }
        public ExternalRoutes External { get; }
    }
}
