/*
 * Lists artifacts as a paged JSON collection, optionally narrowed to those tied to one release,
 * deployment, server task, project, environment or tenant. ExecuteRegistered reads paging, filter
 * and order values from the query string and picks a filter from the prefix of the regarding id.
 * It then sorts by creation time, fetches one page with the total row count, and wraps it with
 * self, template and pagination links.
 */
using System;
using Nancy;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListArtifactsResponder : CustomQueryResponder<ListArtifactsResponder>
    {
        private readonly IRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;

        public ListArtifactsResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;
        protected override IResponseProvider ExecuteRegistered()
        {
            // Paging defaults to the first page of the configured page size; take=10&skip=20
            // returns rows 21 to 30 of the sorted result.
            var skip = QueryString<int>("skip", 0);
            var take = QueryString<int>("take", Options.ItemsPerPage);
            var regarding = QueryString<string>("regarding", string.Empty);
            var ids = QueryString("ids");
            // Only the value asc, in any case, sorts ascending; a missing or other value such as
            // up gives newest first.
            var orderAsc = QueryString<string>("order", "desc").Equals("asc", StringComparison.OrdinalIgnoreCase);

            var query = transaction.Query<Artifact>();

            // A blank or whitespace regarding value applies no document filter; otherwise the
            // first id prefix that matches decides the filter.
            if (!string.IsNullOrWhiteSpace(regarding))
            {
                if (regarding.StartsWith(new ReleaseMap().IdPrefix))
                {
                    // Artifacts hold no release id, so they are reached through the server tasks
                    // that ran the release's deployments: those deployments join tasks on task id,
                    // and artifacts join that set on their server task id.
                    var deployments = transaction.Query<Deployment>().Where(d => d.ReleaseId == regarding);
                    var tasks = transaction.Query<ServerTask>().InnerJoin(deployments.Subquery())
                        .On("Id", JoinOperand.Equal, "TaskId");

                    query = query.InnerJoin(tasks.Subquery()).On("ServerTaskId", JoinOperand.Equal, "Id");
                }
                else if (regarding.StartsWith(new DeploymentMap().IdPrefix))
                {
                    // A deployment id costs one extra load to turn it into the task id that
                    // artifacts are filtered on.
                    var deployment = transaction.Load<Deployment>(regarding);

                    query = query.Where(a => a.ServerTaskId == deployment.TaskId);
                }
                else if (regarding.StartsWith(new ServerTaskMap().IdPrefix))
                {
                    query = query.Where(a => a.ServerTaskId == regarding);
                }
                else if (regarding.StartsWith(new ProjectMap().IdPrefix))
                {
                    query = query.Where(a => a.ProjectId == regarding);
                }
                else if (regarding.StartsWith(new DeploymentEnvironmentMap().IdPrefix))
                {
                    query = query.Where(a => a.EnvironmentId == regarding);
                }
                else if (regarding.StartsWith(new TenantMap().IdPrefix))
                {
                    query = query.Where(a => a.TenantId == regarding);
                }
                else
                {
                    // Any prefix not listed above fails the request instead of returning an
                    // unfiltered list.
                    throw new NotSupportedException("Could not determine how to filter by document with id " + regarding);
                }
            }

            query.FilterModelsByIds(ids);
            query.SearchModelsByPartialName((string)Request.Query.partialName);

            // Sorting by Id after Created fixes the order of artifacts that share a timestamp, so
            // skip and take slice the same sequence on every request; totalResults receives the
            // full match count used for the pagination links.
            var artifacts = (orderAsc ?
                    query.OrderBy("Created")
                    : query.OrderByDescending("Created"))
                .ThenBy("Id")
                .ToList(skip, take, out var totalResults);

            // The self and paging links carry the regarding filter, while the template is
            // built without it.
            return resultRegistration.ReturnOctopusJson(this,
                Collection<ArtifactResource>(artifacts, take, totalResults, LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {regarding}))
                    .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), (object)null)).Pagination(
                        (s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), null, s, t), skip, take, totalResults)));
        }

        /// <summary>
        /// Declares the 200 response carrying a collection of artifact resources, through which
        /// ExecuteRegistered returns its result.
        /// </summary>
        private static readonly OctopusJsonRegistration<ResourceCollection<ArtifactResource>> resultRegistration = RegisterReturnedResponse<ResourceCollection<ArtifactResource>>(HttpStatusCode.OK);
    }
}
