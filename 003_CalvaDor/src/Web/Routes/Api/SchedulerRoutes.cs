/*
 * Builds system-level routes for a named scheduler's logs, with verbose and tail options, or raw.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class SchedulerRoutes : SystemRoutes
    {
        public string Get => Route("scheduler/{name}/logs{?verbose,tail}");
        public string Raw => Route("scheduler/{name}/logs/raw");
    }
}
