/*
 * Base for endpoints that report one machine's connection status by id. ExecuteRegistered loads
 * the TMachine inside a named transaction and gathers its communication logs. It then returns a
 * MachineConnectionStatus built from the machine's health, and each subclass supplies the links
 * through GetLinks. Anyone may call the action, as its permission is Public.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Results;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Api.Registration;
using CalvaDor.Communications.Diagnostics;
using Octopus.Data.Model;

namespace CalvaDor.Web.Api.Actions
{
    public abstract class ConnectionStatusResponder<T, TMachine> : CustomActionWithIdResponder<T>
        where T : ConnectionStatusResponder<T, TMachine>
        where TMachine : Machine
    {
        private static readonly OctopusJsonRegistration<MachineConnectionStatus> connectionStatusResponse = RegisterReturnedResponse<MachineConnectionStatus>();

        private readonly IOctopusRelationalStore relationalStore;
        private readonly ICommunicationLogFactory logFactory;

        protected abstract LinkCollection GetLinks(Machine machine);

        protected ConnectionStatusResponder(IOctopusRelationalStore relationalStore, ICommunicationLogFactory logFactory)
        {
            this.relationalStore = relationalStore;
            this.logFactory = logFactory;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.Public; }
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The transaction is named after the responder and method, which labels it without
            // changing what it loads.
            using (var spaceRelationalTransaction = relationalStore.BeginTransaction(name: nameof(ConnectionStatusResponder<T, TMachine>) + ".ExecuteRegistered"))
            {
                var machine = spaceRelationalTransaction.Load<TMachine>(id);
                var logs = logFactory.GetLogs(machine);
                var health = machine.Health;
                // With no health record, Status falls back to "Unknown", LastChecked to
                // DateTimeOffset.MinValue and the version to null. For example, machine
                // "machines-1" with no health yields id "connectionstatus-machines-1" and status
                // "Unknown".
                var connectionStatus = new MachineConnectionStatus
                {
                    Id = "connectionstatus-" + machine.Id,
                    MachineId = machine.Id,
                    CurrentTentacleVersion = health?.Version.ToString(),
                    Status = health?.Status.ToString() ?? "Unknown",
                    LastChecked = health?.LastChecked ?? System.DateTimeOffset.MinValue,
                    Logs = logs,
                    Links = GetLinks(machine)
                };
                return connectionStatusResponse.ReturnOctopusJson(this, connectionStatus);
            }
        }
    }
}
