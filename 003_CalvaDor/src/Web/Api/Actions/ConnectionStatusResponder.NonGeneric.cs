/*
 * Reports connection diagnostics for one machine named by the route id. It loads the machine and,
 * for endpoints that go through a proxy, attaches the proxy record. It then checks that the caller
 * may view the machine and collects its communication logs. Health fields are flattened into a
 * MachineConnectionStatus resource that carries links to itself and to the machine.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Nancy;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Communications.Diagnostics;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// A <see cref="Responder"/> class responsible for the retrieval of machine connection diagnostic info.
    /// </summary>
    public class ConnectionStatusResponder : CustomActionResponder<ConnectionStatusResponder>
    {
        private readonly IRelationalTransaction transaction;
        private readonly ICommunicationLogFactory logFactory;

        public ConnectionStatusResponder(IRelationalTransaction transaction, ICommunicationLogFactory logFactory)
        {
            this.transaction = transaction;
            this.logFactory = logFactory;
        }

        protected override Response Execute()
        {
            string machineId = Parameters.id;
            // Empty or whitespace-only ids are rejected before any database load.
            if (string.IsNullOrWhiteSpace(machineId))
            {
                return ErrorResponse.BadRequest("No ID was provided.");
            }

            var machine = transaction.LoadRequired<Machine>(machineId);
            var proxyEndpoint = machine.Endpoint as IEndpointWithProxy;
            // Only endpoints that implement IEndpointWithProxy and have a ProxyId get a Proxy. It
            // is set on the in-memory endpoint and never saved, because nothing here updates or
            // commits.
            if (proxyEndpoint != null && proxyEndpoint.ProxyId != null)
            {
                proxyEndpoint.Proxy = transaction.LoadRequired<Proxy>(proxyEndpoint.ProxyId);
            }
            // The permission check runs against the loaded machine and comes before the logs are
            // gathered.
            DocumentResrictionRules.Get(typeof(Machine)).ValidateAuthorizedForModel(Permission.EnvironmentView, machine);

            var logs = logFactory.GetLogs(machine);

            var health = machine.Health;
            // With no health record the status is "Unknown", the version is null and LastChecked
            // is DateTimeOffset.MinValue. The id is derived from the machine id, for example
            // "connectionstatus-Machines-1".
            var resource = new MachineConnectionStatus
            {
                Id = $"connectionstatus-{machine.Id}",
                MachineId = machine.Id,
                CurrentTentacleVersion = health?.Version.ToString(),
                Status = health?.Status.ToString() ?? "Unknown",
                LastChecked = health?.LastChecked ?? DateTimeOffset.MinValue,
                Logs = logs,
            };
            // The self link resolves the connection route for this machine, and a "Machine" link
            // points at the machine resource itself.
            resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Machines.GetConnection, new { id = machine.Id }))
                .Add("Machine", UrlTemplate.Resolve(WebRoutes.Api.Machines.Get, new { id = machine.Id }));

            return Response.AsOctopusJson(resource);
        }
    }
}
