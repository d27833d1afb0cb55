/*
 * Returns a page of workers sorted by name, filtered by the ids, exact name, partial name,
 * disabled flag, worker pool, health status and communication style in the query string. Most
 * filters are added to the database query inside one transaction. Health and communication-style
 * filters force every matching row to load, then filtering and paging happen in memory. The
 * response carries self, template and pagination links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListWorkerResponder : CustomQueryResponder<ListWorkerResponder>
    {
        private readonly IOctopusRelationalStore relationalStore;
        private readonly RouteProvider routeProvider;

        public ListWorkerResponder(IOctopusRelationalStore relationalStore, Server.Web.Infrastructure.Api.RouteProvider routeProvider)
        {
            this.relationalStore = relationalStore;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            // The query and its paging count both run inside this transaction, which is disposed
            // when the response is built.
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ListWorkerResponder.Execute"))
            {
                var skip = QueryString("skip", 0);
                // With no skip or take in the query string, paging starts at the first row and
                // uses the configured page size.
                var take = QueryString("take", Options.ItemsPerPage);

                var query = transaction.Query<Worker>()
                    .OrderBy("Name");

                var ids = QueryString("ids");
                query.FilterModelsByIds(ids);

                var name = (string)Request.Query.name;
                query.SearchModelsByExactName(name);

                // The worker pool id is used only when the filter rule below runs, so it is
                // ignored unless a partial name or the disabled flag is given.
                var workerpoolId = (string)Request.Query.workerpoolIds;

                var partialName = (string)Request.Query.partialName;
                var isDisabled = (bool)Request.Query.isDisabled;
                var healthStatuses = (string)Request.Query.healthStatuses;
                var commStyles = (string)Request.Query.commStyles;

                // The rule returns a general query builder, which is cast back to the ordered
                // builder so the later paging calls still apply.
                if (!String.IsNullOrEmpty(partialName) || isDisabled)
                    query = (IOrderedQueryBuilder<Worker>)SearchMachinesByFilterRule.ApplyWorkerQuery(query, workerpoolId, partialName, isDisabled);

                List<Worker> workers;
                int totalResults;
                // When either post-filter is given, the total must count only workers that pass
                // it, so paging cannot be left to the database.
                if (!string.IsNullOrWhiteSpace(healthStatuses) || !string.IsNullOrWhiteSpace(commStyles))
                {
                    var allWorkers = query.ToList();

                    var postFilteredAllworkers = allWorkers
                        .FilterByHealthStatusCsv(healthStatuses)
                        .FilterByCommStyleCsv(commStyles)
                        .ToList();

                    // For example, with 50 queried workers of which 12 pass the filters, skip 10
                    // and take 5 return 2 workers while the total reports 12.
                    workers = postFilteredAllworkers.Skip(skip).Take(take).OrderBy(m => m.Name).ToList();
                    totalResults = postFilteredAllworkers.Count;
                }
                else
                {
                    // Without post-filters, the database pages the ordered query and returns the
                    // full match count through totalResults.
                    workers = query.ToList(skip, take, out totalResults);
                }

                // The self link resolves the template with a null id, and the pagination links are
                // built from the same skip, take and total used for the page.
                var links = LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new { id = (string)null }))
                    .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), (object)null))
                    .Pagination(
                        (s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), null, s, t),
                        skip,
                        take,
                        totalResults);

                var response = Response.AsOctopusJson(
                    this.Collection<WorkerResource>(workers, take, totalResults, links, null),
                    HttpStatusCode.OK);

                return response;
            }
        }
    }
}
