/*
 * Two Nancy action responders for tenant variables. The first opens its own relational transaction
 * and builds a TenantVariableController from its injected stores and routes. It returns the tenant
 * variable resources for the caller, limited to one space partition and passed the projectId query
 * value. The second runs a text match of a variableSetId query value against the stored JSON of
 * tenants, using a transaction it is given, and returns the matching tenants.
 */
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantVariablesAllResponder : CustomActionResponder<TenantVariablesAllResponder>
    {
        readonly IOctopusRelationalStore store;
        readonly IEventStore eventStore;
        readonly TenantRoutes tenantRoutes;
        readonly LibraryVariableSetRoutes libraryVariableSetRoutes;
        readonly ProjectRoutes projectRoutes;
        readonly ISpacePartition spacePartition;

        public TenantVariablesAllResponder(IOctopusRelationalStore store,
            IEventStore eventStore,
            TenantRoutes tenantRoutes,
            LibraryVariableSetRoutes libraryVariableSetRoutes,
            ProjectRoutes projectRoutes, ISpacePartition spacePartition)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.tenantRoutes = tenantRoutes;
            this.libraryVariableSetRoutes = libraryVariableSetRoutes;
            this.projectRoutes = projectRoutes;
            this.spacePartition = spacePartition;
        }

        /// <summary>
        /// The action level itself asks for no permission, so what is returned depends on the
        /// principal scoping applied inside Execute.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.Unauthenticated;

        protected override Response Execute()
        {
            // The transaction is marked retriable for deletes and updates and named after this
            // responder and method; it is disposed as the block ends, so the controller must
            // finish all its reads before the response leaves it.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(TenantVariablesAllResponder) + "." + nameof(Execute)))
            {
                // The dynamic query value is converted to a string and handed to the controller
                // unchanged.
                string projectId = Request.Query.projectId;
                var controller = new TenantVariableController(transaction, ResourceMapper, eventStore, tenantRoutes, libraryVariableSetRoutes, projectRoutes, spacePartition);
                // The principal is narrowed to the injected space partition before the controller
                // reads, so only that partition's resources are returned.
                return Response.AsOctopusJson(controller.GetResources(OctopusPrincipal.LimitToSinglePartition(spacePartition), projectId));
            }
        }
    }

    public class TenantVariableSetTestAction : CustomActionResponder<TenantVariableSetTestAction>
    {
        /// <summary>
        /// The transaction comes from the constructor, and this responder neither opens nor
        /// disposes it.
        /// </summary>
        public TenantVariableSetTestAction(IRelationalTransaction transaction)
        {
            Transaction = transaction;
        }

        public IRelationalTransaction Transaction { get; }

        protected override Permission ActionLevelPermission => Permission.TenantView;

        protected override Response Execute()
        {
            // A missing variableSetId becomes an empty string, which skips the query below.
            string variableSetId = Request.Query.variableSetId.HasValue
                                ? (string)Request.Query.variableSetId.Value
                                : string.Empty;
            // Starting from an empty list means an absent id yields an empty JSON array rather
            // than null.
            var matchedTenants = new List<Tenant>();
            if (!string.IsNullOrEmpty(variableSetId))
            {
                // The id is matched by LIKE against the whole serialized JSON column, not against
                // a dedicated field.
                matchedTenants = Transaction.Query<Tenant>().Where("[JSON] LIKE @id")
                    .LikeParameter("id", variableSetId)
                    .ToList();
            }
            return Response.AsOctopusJson(matchedTenants);
        }
    }
}
