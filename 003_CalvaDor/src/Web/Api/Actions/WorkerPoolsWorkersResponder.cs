/*
 * Returns one page of the workers assigned to a worker pool, optionally filtered by partial name,
 * disabled state, health status and communication style. Name and disabled filters are applied in
 * the database query. Health and style filters need every matching worker loaded and filtered in
 * memory before paging. The result is a WorkerResource collection with a total and pagination
 * links.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Security;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class WorkerPoolsWorkersResponder : CustomQueryResponder<WorkerPoolsWorkersResponder>
    {
        /// <summary>
        /// The pool id is registered as required, and it is still checked for blank below.
        /// </summary>
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the worker pool", true);

        readonly IOctopusRelationalStore relationalStore;
        readonly RouteProvider routeProvider;

        public WorkerPoolsWorkersResponder(IOctopusRelationalStore relationalStore, RouteProvider routeProvider)
        {
            this.relationalStore = relationalStore;
            this.routeProvider = routeProvider;
        }

        /// <summary>
        /// No action-level permission is declared for listing a pool's workers.
        /// </summary>
        protected override Permission? ActionLevelPermission => null;

        protected override Response Execute()
        {
            // The transaction is opened with Delete and Select marked retriable, and it is named
            // after this responder and method.
            using (var transaction = relationalStore.BeginTransaction(Nevermore.RetriableOperation.Delete | Nevermore.RetriableOperation.Select, $"{nameof(WorkerPoolsWorkersResponder)}.{nameof(Execute)}"))
            {
                var workerpoolId = idParameter.GetValue(this);
                if (string.IsNullOrWhiteSpace(workerpoolId))
                    return ErrorResponse.BadRequest("No worker pool ID was provided.");

                // Paging defaults to skip 0 and take Options.ItemsPerPage when the query string
                // omits them.
                var skip = QueryString("skip", 0);
                var take = QueryString("take", Options.ItemsPerPage);

                // Workers are matched by a LIKE on the WorkerPoolIds column, using a parameter
                // built from the pool id by LikePipedParameter, and are sorted by Name.
                Nevermore.IQueryBuilder<Worker> query = transaction.Query<Worker>().Where("[WorkerPoolIds] LIKE @poolId").LikePipedParameter("poolId", workerpoolId).OrderBy("Name");

                var filterPartial = (string)Request.Query.partialName;
                var filterIsDisabled = (bool)Request.Query.isDisabled;
                // ApplyQuery is only used when a partial name is given or isDisabled is true.
                if (!string.IsNullOrEmpty(filterPartial) || filterIsDisabled)
                    query = query.ApplyQuery<Worker>(null, filterPartial, null, filterIsDisabled);

                List<Worker> workers;
                int total;

                // Filtering by healthStatus and commStyle currently requires full materialization from Nevermore
                var healthStatusFilter = (string)Request.Query.healthStatuses;
                var commStyleFilter = (string)Request.Query.commStyles;
                // In this branch the total is counted after filtering. For example, if 30 workers
                // survive the filters and skip=20, take=10, the page holds items 21 to 30 and the
                // total is 30.
                if (!string.IsNullOrWhiteSpace(healthStatusFilter) || !string.IsNullOrWhiteSpace(commStyleFilter))
                {
                    var filtered = query.ToList()
                                   .FilterByHealthStatusCsv(healthStatusFilter)
                                   .FilterByCommStyleCsv(commStyleFilter)
                                   .ToList();
                    total = filtered.Count;
                    workers = filtered.Skip(skip)
                                   .Take(take)
                                   .ToList();
                }
                else
                {
                    // Without in-memory filters the database does the paging and reports the total
                    // through the out parameter.
                    workers = query.ToList(skip, take, out total);
                }

                // Self resolves the link template with the pool id, Template is the unresolved
                // template, and the page links are rebuilt from each skip and take value.
                return Response.AsOctopusJson(Collection<WorkerResource>(workers, take, total, LinkCollectionExtensions.Pagination(LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new { id = workerpoolId }))
                                                                                                        .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider))), (s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), workerpoolId, s, t), skip, take, total)));
            }
        }
    }
}
