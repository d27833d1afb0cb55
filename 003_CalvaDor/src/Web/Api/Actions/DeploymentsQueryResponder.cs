/*
 * Answers a deployments query: it reads comma-separated filters and paging options from the
 * request query string, builds a Nevermore query over Deployment rows and returns one page as a
 * JSON resource collection with pagination links. Each filter applies only when its parameter is
 * present, and a task-state filter joins in ServerTask rows. Rows are ordered newest first by
 * Created.
 */
using System;
using System.Linq;
using Nancy;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentsQueryResponder : CustomQueryResponder<DeploymentsQueryResponder>
    {
        /// <summary>
        /// Built once per type and used below to return the collection with 200 OK.
        /// </summary>
        static readonly OctopusJsonRegistration<ResourceCollection<DeploymentResource>> resultRegistration = RegisterReturnedResponse<ResourceCollection<DeploymentResource>>(HttpStatusCode.OK);
        readonly IRelationalTransaction transaction;
        readonly RouteProvider routeProvider;

        public DeploymentsQueryResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        /// <summary>
        /// No action-level permission is demanded for this query.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // A missing parameter gives an empty array, so its filter below is skipped; Split
            // keeps empty entries, so "a,,b" yields three values including an empty one.
            var projectIds = Request.Query.projects.HasValue ? ((string) Request.Query.projects.Value).Split(',') : new string[] {};
            var environments = Request.Query.environments.HasValue ? ((string) Request.Query.environments.Value).Split(',') : new string[] {};
            var channels = Request.Query.channels.HasValue ? ((string) Request.Query.channels.Value).Split(',') : new string[] {};
            var tenants = Request.Query.tenants.HasValue ? ((string) Request.Query.tenants.Value).Split(',') : new string[] {};

            var skip = QueryString("skip", 0);
            // -1 marks take as not supplied and is replaced by the page size further down.
            var take = QueryString("take", -1);
            var taskState = QueryString<TaskState?>("taskState");
            var ids = QueryString("ids");

            var dataQuery = transaction.Query<Deployment>();
            if (projectIds.Any()) dataQuery = dataQuery.Where("[ProjectId] IN @projectIds").Parameter("projectIds", projectIds);
            if (environments.Any()) dataQuery = dataQuery.Where("[EnvironmentId] IN @environments").Parameter("environments", environments);
            // Channels might not be defined in releases, in which case they should not be returned
            if (channels.Any()) dataQuery = dataQuery.Where("ChannelId in @channels").Parameter("channels", channels);
            // Not untenanted deployments
            if (tenants.Any()) dataQuery = dataQuery.Where("[TenantId] IN @tenants").Parameter("tenants", tenants);

            var idFilteredQuery = dataQuery.FilterModelsByIds(ids);
            dataQuery = idFilteredQuery.SearchModelsByPartialName((string) Request.Query.partialName);

            if (taskState.HasValue)
            {
                // The inner join on TaskId = Id keeps only deployments whose server task is in the
                // requested state; deployments with no matching task drop out.
                var taskQuery = transaction.Query<ServerTask>().Where("State", UnarySqlOperand.Equal, taskState);
                dataQuery = dataQuery
                    .InnerJoin(taskQuery.Subquery()).On("TaskId", JoinOperand.Equal, "Id");
            }

            // For example, take=-1 becomes Options.ItemsPerPage, while take=20 stays 20.
            var take1 = take == -1 ? Options.ItemsPerPage : take;
            // total is the count of all matching rows, not just this page, and feeds the
            // pagination links.
            var summaries = dataQuery.OrderByDescending("Created").ToList(skip, take1, out var total);

            // The Self link carries the project and environment filters with ids cleared, Template
            // is the unfilled link, and the lambda builds page links from skip and take.
            return resultRegistration.ReturnOctopusJson(this, Collection<DeploymentResource>(summaries.ToList(), take1, total,
                LinkCollectionExtensions.Pagination(LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {ids = (string) null, projectId = projectIds, environmentId = environments}))
                        .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), null))
                    , (s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), null, s, t), skip, take1, total), null));
        }
    }
}
