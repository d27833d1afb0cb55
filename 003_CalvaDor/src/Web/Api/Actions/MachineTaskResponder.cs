/*
 * Returns one page of server tasks for deployments that involved a given deployment target, newest
 * queue time first. The id parameter is checked, then skip and take are read from the query string
 * and the target is loaded. Next, a deployment subquery is joined to the tasks. The resulting
 * collection carries self, template and pagination links.
 */
using System.Linq;
using Nancy;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class MachineTaskResponder : CustomQueryResponder<MachineTaskResponder>
    {
        /// <summary>
        /// The third argument marks the id parameter as required, and an empty or whitespace value
        /// gets that parameter's bad-request response.
        /// </summary>
        static readonly ParameterProperty<string> idParameter = Responder<CustomQueryResponseDescriptor<MachineTaskResponder>>.RegisterParameter<string>("id", "ID of the machine", true);
        static readonly OctopusJsonRegistration<ResourceCollection<TaskResource>> resourceResponse = Responder<CustomQueryResponseDescriptor<MachineTaskResponder>>.RegisterReturnedResponse<ResourceCollection<TaskResource>>(HttpStatusCode.OK);

        private readonly IRelationalTransaction transaction;
        readonly RouteProvider routeProvider;

        public MachineTaskResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var id = idParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(id))
                return idParameter.BadRequestRegistration().Response();

            // skip defaults to 0 and take defaults to Options.ItemsPerPage when the query string
            // omits them.
            var skip = QueryString("skip", 0);
            var take = QueryString("take", Options.ItemsPerPage);

            // The target is loaded to confirm it exists, and its stored Id is then used in the
            // filter.
            var item = transaction.LoadRequired<DeploymentTarget>(id);

            // Selects deployments that have a DeploymentRelatedMachine row for this machine,
            // matching Deployment.Id to that row's DeploymentId.
            var matchingDeploymentIds = transaction.Query<Deployment>().InnerJoin(transaction.Query<DeploymentRelatedMachine>().Where("MachineId", UnarySqlOperand.Equal, item.Id).Subquery()).On("Id", JoinOperand.Equal, "DeploymentId");

            // Tasks are matched on ServerTask.Id equal to a deployment's TaskId. ToList returns
            // only the requested page and reports the full match count, so skip 20 and take 10
            // give matches 21 to 30.
            var tasks = transaction.Query<ServerTask>().InnerJoin(matchingDeploymentIds.Subquery()).On("Id", JoinOperand.Equal, "TaskId").OrderByDescending("QueueTime").ToList(skip, take, out var totalResults);

            // The self link keeps the id. The template link is resolved with no values. Pagination
            // links are rebuilt from the id, skip, take and total, so a client can page onward.
            var links = LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {id}))
                .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), (object)null))
                .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), id, s, t), skip, take, totalResults);

            return resourceResponse.ReturnOctopusJson(this, Collection<TaskResource>(tasks, take, totalResults, links));
        }
    }
}
