/*
 * Registers two space-scoped reporting routes. One is an XML deployments report, and the other is
 * a weekly per-project deployment count.
 */
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ReportingNancyModule : OctopusNancyModule
    {
        public ReportingNancyModule()
            : base(Infrastructure.RouteScoping.Space)
        {
            // Only the responder is given as a type argument, with no resource type, unlike the
            // weekly-count route below.
            Get["/reporting/deployments/xml"] = () => 
                CustomAction<DeploymentsXmlResponder>()
                .WithDescription("Provides an XML report that contains all of the information about deployments");

            Get["/reporting/deployments-counted-by-week"] =
                () => CustomAction<ReportDeploymentCountOverTimeResource, DeploymentsByProjectReportResponder>()
                    .WithDescription("Provides a report summarizing the weekly deployments per project over the last 6 months");

        }
    }
}
