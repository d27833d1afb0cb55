/*
 * Registers the HTTP routes for proxies: fetch one by id, a searchable paged index, a name-sorted
 * list of every proxy, create, modify and delete. Every write route registers
 * AuthCacheIsInvalidated as an after step. Delete also carries a rule about removing the proxy
 * from machines.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using Octopus.Core.Model.Machines;
    using Octopus.Core.Resources;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Infrastructure.Security;
    using CalvaDor.Web.Routes.Api;

    public class ProxiesNancyModule : OctopusNancyModule
    {
        public ProxiesNancyModule() : base(RouteScoping.Space)
        {
            Get["/proxies/{id}"] = () => 
                this.Load<Proxy, ProxyResource>()
                    .WithDescription("Gets a proxy by ID.");

            // Pages hold 30 items here, rather than the default page size used by the trigger
            // index.
            Get["/proxies"] = () => 
                this.Index<Proxy, ProxyResource>("Name", false)
                    .WithDescription("Lists all of the proxies in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                    .WithItemsPerPage(30)
                    .WithRule(new Api.Rules.SearchByPartialNameRule())
                    .WithLinkTemplate<ProxyRoutes>(r => r.Index);

            // Nancy ranks literal path segments above captures, so /proxies/all reaches this route
            // instead of being read as an id by the route above.
            Get["/proxies/all"] = () =>
                this.ListAll<Proxy, ProxyResource>("Name")
                    .WithDescription("Lists the name and ID of all of the proxies in the supplied Octopus Deploy Space. The results will be sorted by name.");

            // A new write route for proxies should also attach AuthCacheIsInvalidated, as create,
            // modify and delete all do.
            Post["/proxies"] = () =>
                this.Create<Proxy, ProxyResource>()
                    .WithDescription("Creates a proxy.")
                    .WithAfter(new AuthCacheIsInvalidated());

            Put["/proxies/{id}"] = () => 
                this.Modify<Proxy, ProxyResource>()
                    .WithDescription("Modifies an existing proxy.")
                    .WithAfter(new AuthCacheIsInvalidated());

            Delete["/proxies/{id}"] = () =>
                this.DeleteOnBackground<Proxy, ProxyResource>()
                    .WithDescription("Deletes an existing proxy.")
                    .WithRule(new ProxyWillBeRemovedFromMachinesRule())
                    .WithAfter(new AuthCacheIsInvalidated());
        }
    }
}
