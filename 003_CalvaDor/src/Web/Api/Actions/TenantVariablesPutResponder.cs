/*
 * Handles a write of one tenant's variables, where the id is the tenant id. It binds the request
 * body and returns 400 when none was sent, then checks that the caller, scoped to the current
 * space partition, may edit that tenant's variables. A TenantVariableController then applies the
 * resource and reads it back. The transaction is committed, and the stored resource is returned as
 * a 200 JSON response.
 */
using Nancy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Web;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantVariablesPutResponder : CustomActionWithIdResponder<TenantVariablesPutResponder>
    {
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly TenantRoutes tenantRoutes;
        readonly LibraryVariableSetRoutes libraryVariableSetRoutes;
        readonly ProjectRoutes projectRoutes;
        readonly ISpacePartition spacePartition;

        public TenantVariablesPutResponder(
            IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            TenantRoutes tenantRoutes,
            LibraryVariableSetRoutes libraryVariableSetRoutes,
            ProjectRoutes projectRoutes,
            ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.tenantRoutes = tenantRoutes;
            this.libraryVariableSetRoutes = libraryVariableSetRoutes;
            this.projectRoutes = projectRoutes;
            this.spacePartition = spacePartition;
        }

        /// <summary>
        /// No permission is declared at action level, because the real check needs the tenant id
        /// and so happens inside ExecuteRegistered.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        /// <summary>
        /// Static registrations declare the 200 JSON response and the empty-body 400 for the
        /// responder type, and ExecuteRegistered returns through them.
        /// </summary>
        static readonly OctopusJsonRegistration<TenantVariableResource> tenantVariablesRegistration = RegisterReturnedResponse<TenantVariableResource>(HttpStatusCode.OK);
        static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var requestResource = Bind<TenantVariableResource>();
            // The body check runs before the authorization check, so a request with no body gets
            // the 400 whatever the caller's permissions.
            if (requestResource.None())
                return noRequestBody.Response();
            
            var resource = requestResource.Value;

            // The principal is narrowed to this space partition before TenantVariableEdit is
            // checked against the tenant id.
            OctopusPrincipal.LimitToSinglePartition(spacePartition)
                .VerifyAuthorizedFor(Permission.TenantVariableEdit, id);

            // The controller is built for each request from the injected transaction and routes,
            // so its writes and the read-back below share one transaction.
            var controller = new TenantVariableController(transaction, ResourceMapper, eventStore, tenantRoutes, libraryVariableSetRoutes, projectRoutes, spacePartition);
            // SetModel gets the same partition-limited principal as the authorization check.
            controller.SetModel(OctopusPrincipal.LimitToSinglePartition(spacePartition), resource);
            // The read-back runs within the transaction just before commit, so the response reflects
            // the state that is committed.
            var stored = controller.GetResource(OctopusPrincipal.LimitToSinglePartition(spacePartition), id);
            transaction.Commit();

            return tenantVariablesRegistration.ReturnOctopusJson(this, stored);
        }
    }
}
