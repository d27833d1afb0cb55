/*
 * Specializes machine discovery for workers by supplying worker-route links for the discovered
 * resource, and takes its permission check, probing and response from the base class.
 */
using Halibut;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DiscoverWorkerResponder : DiscoverMachineResponder<DiscoverWorkerResponder>
    {
        readonly WorkerRoutes workerRoutes;

        public DiscoverWorkerResponder(IOctopusRelationalStore relationalStore, HalibutRuntime halibut, WorkerRoutes workerRoutes, ISinglePartitionPrincipal singlePartitionPrincipal)
            : base(relationalStore, halibut, singlePartitionPrincipal)
        {
            this.workerRoutes = workerRoutes;
        }

        protected override LinkCollection GetLinks(string host, int? port)
        {
            // The self link repeats the discovery request with the original host and the
            // possibly-null port, and the Create link points to the worker template route.
            return LinkCollection.Self(
                    UrlTemplate.Resolve(workerRoutes.Discover, new { host, port }))
                .Add("Create", UrlTemplate.Resolve(workerRoutes.Template, new { }));
        }
    }
}
