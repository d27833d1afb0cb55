/*
 * Writes the "Summary" block of a health-check task log. Collated results are grouped by status
 * into four headed lists: online, online with warnings, unhealthy and offline. Unhealthy and
 * offline entries also carry a short error line. The block is marked fatal with the caller's
 * message when any result causes the check to fail. Descriptions come from the result itself when
 * it is preloaded; otherwise they are built from the matching machine in the list passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthResultSummaryLogger : IHealthResultSummaryLogger
    {
        private readonly ITaskLogFactory taskLogFactory;
        private readonly ITaskLogStack taskLogStack;

        public HealthResultSummaryLogger(
            ITaskLogFactory taskLogFactory,
            ITaskLogStack taskLogStack)
        {
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
        }

        public void LogSummary(IReadOnlyCollection<Machine> machines, IHealthResultCollator healthResultCollator, string fatalSummaryMessage)
        {
            // The parent log is bound to the correlation id on top of the log stack, and the
            // summary block is planned under it and closed by Finish at the end.
            var parentTaskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);
            ITaskLog block = taskLogFactory.PlanFutureBlock(parentTaskLog, "Summary");
            
            // Results is a single snapshot, so all four groupings and their counts are taken from
            // the same set.
            var results = healthResultCollator.Results;

            var online = results.Where(r => r.State == MachineStatus.Online).ToList();
            Write(online, "Online:", x => " - " + GetDescription(x));

            var onlineWithWarnings = results.Where(r => r.State == MachineStatus.HasWarnings).ToList();
            Write(onlineWithWarnings, "Online, has warnings:", x => " - " + GetDescription(x));

            var unhealthy = results.Where(r => r.State == MachineStatus.Unhealthy).ToList();
            // Only the first line of Details, cut to 100 characters, is kept, so each machine
            // stays on one summary line.
            Write(unhealthy, "Unhealthy:", x => " - " + GetDescription(x) + ", error: " + x.Details.FirstLineTrimmedTo(100));

            var offline = results.Where(r => r.State == MachineStatus.Unavailable).ToList();
            Write(offline, "Offline:", x => " - " + GetDescription(x) + ", error: " + x.Details.FirstLineTrimmedTo(100));

            // The fatal mark depends on CausesHealthCheckToFail, not on the status groups above.
            if(!healthResultCollator.WasSuccessful())
                block.Fatal(fatalSummaryMessage);

            taskLogFactory.Finish(block);
            return;
            string GetDescription(IMachineHealthSummary result)
            {
                // A MachineHealthSummary already carries its description, so no machine lookup is
                // needed for it. For other results, Single requires exactly one machine whose id
                // matches the result's MachineId and throws when none or several match.
                if (result is MachineHealthSummary preloadedResult) return preloadedResult.Description;
                var machine = machines.Single(m => m.Id.ToMachineId() == result.MachineId);
                // Only a MachineHealthResult supplies a version; every other result passes null.
                var version = (result as MachineHealthResult)?.Version;
                return MachineDescriptionProvider.GetDescription(machine, version);
            }

            void Write(IReadOnlyCollection<IMachineHealthSummary> machineHealthResults, string heading, System.Func<IMachineHealthSummary, string> messageText)
            {
                // A group with no results writes neither its heading nor any lines.
                if (machineHealthResults.Count > 0)
                {
                    block.Info(heading);
                    foreach (var machineHealthResult in machineHealthResults)
                    {
                        block.Info(messageText(machineHealthResult));
                    }
                }
            }
        }
    }
}
