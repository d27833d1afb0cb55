/*
 * Adapts the shared connection-status responder to workers. It passes the relational store and
 * communication log factory to the base, and supplies the worker-specific links.
 */
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Communications.Diagnostics;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class WorkerConnectionStatusResponder : ConnectionStatusResponder<WorkerConnectionStatusResponder, Worker>
    {
        readonly WorkerRoutes workerRoutes;

        public WorkerConnectionStatusResponder(IOctopusRelationalStore relationalStore, ICommunicationLogFactory logFactory, WorkerRoutes workerRoutes) : base(relationalStore, logFactory)
        {
            this.workerRoutes = workerRoutes;
        }

        /// <summary>
        /// Both links are filled with the machine's Id. Self resolves to the worker's connection
        /// route and Machine resolves to the worker itself.
        /// </summary>
        protected override LinkCollection GetLinks(Core.Model.Machines.Machine machine)
        {
            return LinkCollection.Self(UrlTemplate.Resolve(workerRoutes.GetConnection, new { id = machine.Id }))
                                 .Add("Machine", UrlTemplate.Resolve(workerRoutes.Get, new { id = machine.Id }));
        }
    }
}
