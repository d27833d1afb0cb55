/*
 * Serves a paged list of interruptions as JSON. Query-string values for paging, a related document
 * id, a pending-only switch and an id list each narrow one Interruption query. The query is then
 * sorted, paged and wrapped in a resource collection with self, template and pagination links. The
 * pending-only path joins to server tasks, so that filter depends on task state as well as on
 * interruption status.
 */
using System.Linq;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;

namespace CalvaDor.Web.Api.Actions
{
    public class ListInterruptionsResponder : CustomQueryResponder<ListInterruptionsResponder>
    {
        private readonly IOctopusRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;

        public ListInterruptionsResponder(IOctopusRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var skip = QueryString<int>("skip", 0);
            // take defaults to the configured page size, so a request without take returns up to
            // Options.ItemsPerPage items.
            var take = QueryString<int>("take", Options.ItemsPerPage);
            var relatedDocumentId = QueryString<string>("regarding", string.Empty);
            var pendingOnly = QueryString<bool>("pendingOnly", false);
            var ids = QueryString("ids");

            var query = transaction.ApplyChecksToResultsOnly().Query<Interruption>();

            // A blank or whitespace regarding value adds no condition, so the query is not
            // narrowed by related document.
            if (!string.IsNullOrWhiteSpace(relatedDocumentId))
            {
                query = query.Where("[RelatedDocumentIds] LIKE @docId")
                    .LikePipedParameter("docId", relatedDocumentId);
            }

            query = query.FilterModelsByIds(ids);

            // With pendingOnly, an interruption must be Pending and its TaskId must match a task
            // that is Queued or Executing; the inner join drops pending interruptions whose task
            // is in any other state or has no matching row.
            if (pendingOnly)
            {
                var allowedTaskStates = transaction
                    .Query<ServerTask>()
                    .Where("State", ArraySqlOperand.In, new[]
                    {
                        TaskState.Queued.ToString(),
                        TaskState.Executing.ToString()
                    }).Subquery();

                query = query.Where("[Status] = 'Pending'")
                             .InnerJoin(allowedTaskStates).On(nameof(Interruption.TaskId), JoinOperand.Equal, nameof(ServerTask.Id));
            }

            // Id breaks ties between equal Created values so each skip/take page stays stable
            // between requests; totalResults receives the count of all matches, not just this
            // page.
            var interruptions = query.OrderByDescending("Created")
                .ThenBy("Id")
                .ToList(skip, take, out var totalResults);

            return resourceResponse.ReturnOctopusJson(
                this,
                Collection<InterruptionResource>(interruptions, take, totalResults, LinkCollection
                    .Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {skip = (string) null, regarding = relatedDocumentId, pendingOnly = pendingOnly}))
                    .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), (object) null))
                    .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), (string) null, s, t), skip, take, totalResults)));
        }

        static readonly OctopusJsonRegistration<Data.Resources.ResourceCollection<InterruptionResource>> resourceResponse = RegisterReturnedResponse<Data.Resources.ResourceCollection<InterruptionResource>>(HttpStatusCode.OK);
    }
}
