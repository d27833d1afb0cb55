/*
 * Registers the server-status routes under /api/serverstatus, covering logs, system info, garbage
 * collection, system report, built-in feed statistics, extension statistics and timezones. Each
 * route hands its work to a dedicated responder through CustomAction or CustomQuery and carries a
 * description. Only the NuGet statistics route states a permission here, FeedView.
 */
using System;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Actions.Status;
using CalvaDor.Web.Api.NuGet;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.NancyModules
{
    public class StatusNancyModule : OctopusNancyModule.Unsecure
    {
        public StatusNancyModule()
        {
            Get["/api/serverstatus/logs"] = () => CustomAction<ServerStatusResource, RecentLogsResponder>()
                .WithDescription("Retrieves the most recent high-priority log messages from this execution of the CalvaDor process.");
            
            Get["/api/serverstatus/system-info"] = () => CustomAction<ServerStatusResource, SystemInfoResponder>()
                .WithDescription("Provides information about the CalvaDor process and the machine on which it is running.");

            // This route is a POST because it triggers a collection rather than reading state.
            Post["/api/serverstatus/gc-collect"] = () => CustomAction<ServerStatusResource, SystemGarbageCollectResponder>()
                .WithDescription("Forces a GC collect.");

            // The report is a zip archive that aggregates the other status endpoints instead of
            // returning JSON.
            Get["/api/serverstatus/system-report"] = () => CustomAction<ServerStatusResource, SystemReportResponder>()
                .WithDescription("Creates a .zip archive containing an aggregate of the other system information APIs.");

            Get["/api/serverstatus/nuget"] = () => CustomAction<ServerStatusResource, BuiltInFeedStatsResponder>()
                .RequirePermission(Permission.FeedView)
                .WithDescription("Provides statistics for the built-in package repository.");

            // This overload takes only the responder type, with no ServerStatusResource type
            // argument.
            Get["/api/serverstatus/extensions"] = () => CustomAction<ExtensionStatsResponder>()
                .WithDescription("Provides statistics for the loaded server extensions.");

            // Timezones are served through CustomQuery, with ServerTimezoneResource as the
            // resource type.
            Get["/api/serverstatus/timezones"] = () => CustomQuery<ServerTimezoneResource, ListServerTimezonesResponder>()
                .WithDescription("Lists timezones supported by the server.");
        }
    }
}
