/*
 * Returns the variables of a single tenant, looked up by the route id. A static registration
 * declares that the response is a TenantVariableResource with status OK. Each call opens its own
 * transaction, builds a TenantVariableController from the injected stores and routes, and scopes
 * the caller to one space partition before the read.
 */
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using CalvaDor.Web.Infrastructure;
using Nancy;
using CalvaDor.Web.Resources;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantVariablesGetResponder : CustomActionWithIdResponder<TenantVariablesGetResponder>
    {
        /// <summary>
        /// The registration is static, so it is created once for the type; ExecuteRegistered
        /// returns its result through it to match the declared resource type and status.
        /// </summary>
        static readonly OctopusJsonRegistration<TenantVariableResource> tenantVariablesRegistration =
            RegisterReturnedResponse<TenantVariableResource>(HttpStatusCode.OK);

        readonly IOctopusRelationalStore store;
        readonly IEventStore eventStore;
        readonly TenantRoutes tenantRoutes;
        readonly LibraryVariableSetRoutes libraryVariableSetRoutes;
        readonly ProjectRoutes projectRoutes;
        readonly ISpacePartition spacePartition;

        public TenantVariablesGetResponder(IOctopusRelationalStore store,
            IEventStore eventStore,
            TenantRoutes tenantRoutes,
            LibraryVariableSetRoutes libraryVariableSetRoutes, ProjectRoutes projectRoutes, ISpacePartition spacePartition)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.tenantRoutes = tenantRoutes;
            this.libraryVariableSetRoutes = libraryVariableSetRoutes;
            this.projectRoutes = projectRoutes;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.Unauthenticated;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The transaction is retriable for deletes and updates and named after this method;
            // the response must be built inside the block, before disposal.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(TenantVariablesGetResponder) + "." + nameof(ExecuteRegistered)))
            {
                var controller = new TenantVariableController(transaction, ResourceMapper, eventStore, tenantRoutes, libraryVariableSetRoutes, projectRoutes, spacePartition);
                // The principal is limited to the injected space partition, so the id lookup runs
                // within that partition.
                return tenantVariablesRegistration.ReturnOctopusJson(this, controller.GetResource(OctopusPrincipal.LimitToSinglePartition(spacePartition), id));
            }
        }
    }
}
