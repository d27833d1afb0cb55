/*
 * Registers diagnostic routes for the server process at system scope, each bound to its own
 * responder class. Most routes share the server status resource type. The extensions route names
 * no resource type, and the timezones route uses a custom query instead of a custom action.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Actions.Status;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ServerStatusNancyModule : OctopusNancyModule
    {
        public ServerStatusNancyModule() : base(RouteScoping.System)
        {
            Get["/serverstatus"] = () =>
                this.CustomAction<ServerStatusResource, ServerStatusResponder>()
                    .WithDescription("Shows information about the status of the CalvaDor.");

            // This is the only route in the module that opts out through AllowAnonymousAccess, so
            // a cluster health probe can call it.
            Get["/serverstatus/health"] = () =>
                this.CustomAction<ServerStatusHealthResource, ServerStatusHealthResponder>()
                    .AllowAnonymousAccess()
                    .WithDescription("Provides a super simple interface perfect for checking the general health of your entire CalvaDor cluster.");

            Get["/serverstatus/logs"] = () =>
                this.CustomAction<ServerStatusResource, RecentLogsResponder>()
                    .WithDescription("Retrieves the most recent high-priority log messages from this execution of the CalvaDor process.");

            Get["/serverstatus/system-info"] = () =>
                this.CustomAction<ServerStatusResource, SystemInfoResponder>()
                    .WithDescription("Provides information about the CalvaDor process and the machine on which it is running.");

            // Unlike its neighbours this route is a POST, because its responder forces a garbage
            // collection and so acts on the process rather than only reading status.
            Post["/serverstatus/gc-collect"] = () =>
                this.CustomAction<ServerStatusResource, SystemGarbageCollectResponder>()
                    .WithDescription("Forces a GC collect.");

            Get["/serverstatus/system-report"] = () =>
                this.CustomAction<ServerStatusResource, SystemReportResponder>()
                    .WithDescription("Creates a .zip archive containing an aggregate of the other system information APIs.");

            Get["/serverstatus/extensions"] = () =>
                this.CustomAction<ExtensionStatsResponder>()
                    .WithDescription("Provides statistics for the loaded server extensions.");

            // Timezones are listed with CustomQuery and their own resource type. It is the only
            // query-style route here.
            Get["/serverstatus/timezones"] = () =>
                this.CustomQuery<ServerTimezoneResource, ListServerTimezonesResponder>()
                    .WithDescription("Lists timezones supported by the server.");
        }
    }
}
