/*
 * Registers the system-scoped HTTP routes for cluster nodes. The routes cover an unpaged list, a
 * paged list searchable by partial name, a load-balancer ping, per-node details, a cluster
 * summary, and load, modify and delete by ID. Each route is a lambda that builds a descriptor from
 * the base module's helpers and chains configuration calls onto it, so no work is done until a
 * request matches the route.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using Octopus.Core.Model.Clustering;
    using Octopus.Core.Resources;
    using CalvaDor.Web.Api.Actions;
    using CalvaDor.Web.Api.Rules;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Infrastructure.Api;
    using CalvaDor.Web.Routes.Api;

    public class CalvaDorNodesNancyModule : OctopusNancyModule
    {
        /// <summary>
        /// RouteScoping.System puts these routes outside any space, whereas the machine routes pass
        /// RouteScoping.Space.
        /// </summary>
        public CalvaDorNodesNancyModule()
            : base(RouteScoping.System)
        {
            // Returns every node in one response with no paging. nameof keeps the Name property
            // reference checked by the compiler if the resource property is renamed.
            Get["/calvadornodes/all"] = _ =>
                this.ListAll<CalvaDorNode, CalvaDorNodeResource>(nameof(CalvaDorNodeResource.Name))
                    .WithDescription("Lists the name and ID of all CalvaDor nodes.");

            // This route differs from /all by being paged and filterable. SearchByPartialNameRule
            // narrows results by name, and WithLinkTemplate points the paging links at
            // CalvaDorNodeRoutes.Index.
            Get["/calvadornodes"] =
                _ => this.Index<CalvaDorNode, CalvaDorNodeResource>(nameof(CalvaDorNodeResource.Name), false)
                         .WithDescription("List all of the CalvaDor nodes participating in the current CalvaDor cluster.")
                         .WithRule(new SearchByPartialNameRule())
                         .WithLinkTemplate((CalvaDorNodeRoutes r) => r.Index)
                         .WithDefaultItemsPerPage();

            // AllowAnonymousAccess lets a load balancer probe without credentials. The status
            // code, not the body, tells it whether the node is draining or offline.
            Get["/calvadornodes/ping"] =
                _ => this.CustomAction<LoadBalancerPingResponder>()
                    .WithDescription("Returns HTTP ImATeapot (418) when the CalvaDor node is draining or offline, otherwise HTTP OK (200). Always returns the node information in the body.")
                    .AllowAnonymousAccess();

            // Registered ahead of "/calvadornodes/{id}", so requests ending in "/details"
            // reach this responder.
            Get["/calvadornodes/{id}/details"] =
                _ => this.CustomAction<CalvaDorNodeDetailsResource, CalvaDorNodeDetailsResponder>()
                    .WithDescription("A count of the running tasks per node.");

            // Loads the stored node record by the {id} segment with the generic Load helper.
            Get["/calvadornodes/{id}"] =
                _ => this.Load<CalvaDorNode, CalvaDorNodeResource>()
                         .WithDescription("Gets an CalvaDor node by ID.");

            // Registered after "/calvadornodes/{id}"; routing must still send "summary" here
            // and not load it as a node ID.
            Get["/calvadornodes/summary"] =
                _ => this.CustomAction<CalvaDorClusterSummaryResponder>()
                         .WithDescription("Returns all nodes, with status information");

            // Modify replaces the node identified by {id} with the resource sent in the request
            // body.
            Put["/calvadornodes/{id}"] =
                _ => this.Modify<CalvaDorNode, CalvaDorNodeResource>()
                         .WithDescription("Modifies an CalvaDor node.");

            // Deletion uses DeleteOnBackground rather than a helper that finishes within the
            // request.
            Delete["/calvadornodes/{id}"] =
                _ => this.DeleteOnBackground<CalvaDorNode, CalvaDorNodeResource>()
                         .WithDescription("Deletes an CalvaDor node.");
        }
    }
}
