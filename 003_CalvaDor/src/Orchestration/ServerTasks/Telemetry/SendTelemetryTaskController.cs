/*
 * Sends telemetry for each service definition that reports it should send. ServicesThatShouldSend
 * filters the definitions inside one unit of work. PlanLogBlocks then plans one task log block per
 * chosen service, keyed by LogBlockKeyFor. Execute sends each service in its own unit of work,
 * writes into that service's planned block and finishes the block after cleanup. A failure while
 * deciding or sending for one service is logged as a warning and does not stop the other services.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Telemetry
{
    public class SendTelemetryTaskArguments
    {
    }

    [TaskController("SendTelemetry", typeof(SendTelemetryTaskArguments))]
    public class SendTelemetryTaskController : ITaskController
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly ITaskLog taskLog;

        public SendTelemetryTaskController(IUnitOfWorkExecutor unitOfWorkExecutor, ITaskLogFactory taskLogFactory, ITaskLog taskLog)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLogFactory = taskLogFactory;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            taskLog.Info("Determining telemetry to send");
            // The executor supplies the definitions and ServicesThatShouldSend returns them as a
            // list, so planning and sending walk the same filtered list.
            var services = await unitOfWorkExecutor.Execute<IEnumerable<ITelemetryServiceDefinition>, IList<ITelemetryServiceDefinition>>(ServicesThatShouldSend, cancellationToken, "Execute");
            // Blocks are planned for every chosen service before any sending starts, so each block
            // exists in the task log ahead of its output.
            var logBlocks = PlanLogBlocks(services);

            foreach (var definition in services)
            {
                var key = LogBlockKeyFor(definition);
                var serviceName = definition.Name;
                // The lookup uses the same key function as PlanLogBlocks, so every service in the
                // list finds its block.
                var serviceLog = logBlocks[key];
                serviceLog.Info("Processing " + serviceName);
                try
                {
                    await unitOfWorkExecutor.Execute<ITelemetryServiceFactory>(async (telemetryServiceFactory, ct) =>
                    {
                        var service = telemetryServiceFactory.CreateService(definition);
                        try
                        {
                            await service.SendTelemetry(serviceLog, ct);
                        }
                        finally
                        {
                            // This finally block runs cleanup and finishes the block whether
                            // SendTelemetry completes or throws; an exception then reaches the
                            // outer catch.
                            serviceLog.Verbose("Cleaning up");
                            service.CleanUp();
                            taskLogFactory.Finish(serviceLog);
                        }
                    }, cancellationToken, "Execute");
                }
                catch (Exception ex)
                {
                    serviceLog.Warn("Could not send");
                    serviceLog.Verbose(ex.PrettyPrint(true));
                }
            }

            taskLog.Info("Completed");
        }

        static string LogBlockKeyFor(ITelemetryServiceDefinition definition)
        {
            // Both the planned block and its later lookup derive the key this way, so the two must
            // stay identical.
            return definition.Name.Trim().RemoveWhitespace();
        }

        Dictionary<string, ITaskLog> PlanLogBlocks(IEnumerable<ITelemetryServiceDefinition> services)
        {
            var logBlocks = new Dictionary<string, ITaskLog>();
            foreach (var definition in services)
            {
                var serviceLog = taskLogFactory.PlanFutureBlock(taskLog, "{0}", definition.Name);
                // Dictionary.Add throws ArgumentException when two definitions yield the same key,
                // which stops the task before anything is sent.
                logBlocks.Add(LogBlockKeyFor(definition), serviceLog);
            }

            return logBlocks;
        }

        async Task<IList<ITelemetryServiceDefinition>> ServicesThatShouldSend(IEnumerable<ITelemetryServiceDefinition> services, CancellationToken cancellationToken)
        {
            var servicesThatCanSend = new List<ITelemetryServiceDefinition>();
            foreach (var telemetryService in services)
            {
                try
                {
                    // An exception from ShouldSend leaves only that service out. The warning names
                    // the service's runtime type, not its Name.
                    if (await telemetryService.ShouldSend(cancellationToken))
                    {
                        servicesThatCanSend.Add(telemetryService);
                        taskLog.Verbose(telemetryService.Name + " telemetry will be sent\uFE0F");
                    }
                    else
                    {
                        taskLog.Verbose(telemetryService.Name + " telemetry will not be sent");
                    }
                }
                catch (Exception ex)
                {
                    taskLog.WarnFormat(
                        "Unable to determine if {0} should send data... Ignoring.",
                        telemetryService.GetType().Name);
                    taskLog.Verbose(ex.PrettyPrint(true));
                }
            }
            return servicesThatCanSend;
        }
    }
}
