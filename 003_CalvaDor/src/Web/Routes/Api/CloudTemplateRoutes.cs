/*
 * Builds the system-level metadata route for a cloud template, filtered by package and feed id.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class CloudTemplateRoutes : SystemRoutes
    {
        public string CloudTemplateMetadata => Route("cloudtemplate/{id}/metadata{?packageId,feedId}");
    }
}
