/*
 * Registers GET /api/alerts, open to everyone, which returns an AlertResource built by
 * AlertResponder through the module's CustomAction pipeline.
 */
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure.OctopusNancyModule;

namespace CalvaDor.Web.Api.NancyModules
{
    public class AlertsNancyModule : Unsecure
    {
        public AlertsNancyModule()
        {
            Get["/api/alerts"] =
                () => CustomAction<Core.Resources.AlertResource, AlertResponder>()
                    .AllowEveryone()
                    .WithDescription("Shows information about the status of the CalvaDor.");
        }
    }
}
