/*
 * Lists the server status endpoint templates, all under ~/api/serverstatus through
 * SystemRoutes.Route, so none carries a space segment; Health, for example, is
 * ~/api/serverstatus/health.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class ServerStatusRoutes : SystemRoutes
    {
        public string Index => Route("serverstatus");
        public string Health => Route("serverstatus/health");
        /// <summary>
        /// Skip, take and includeDetail are optional query variables, appended only when supplied.
        /// </summary>
        public string RecentLogs => Route("serverstatus/logs{?skip,take,includeDetail}");
        public string Activities => Route("serverstatus/activities");
        public string RawActivities => Route("serverstatus/activities/raw");
        public string RawActivity => Route("serverstatus/activities/raw/{id}");
        public string SystemInfo => Route("serverstatus/system-info");
        public string SystemReport => Route("serverstatus/system-report");
        public string ExtensionStats => Route("serverstatus/extensions");
        public string GcCollect => Route("serverstatus/gc-collect");
        public string Timezones => Route("serverstatus/timezones");
    }
}
