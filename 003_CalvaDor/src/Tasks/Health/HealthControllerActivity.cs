/*
 * Checks the health of every enabled machine and saves each machine's status. Machines come from
 * the MachinesByEnvironment index, and their endpoints are deduplicated so that one
 * CheckTentacleHealthActivity runs per distinct endpoint. The results are mapped back to each
 * machine and stored, then a LogSummaryActivity runs over the per-endpoint results. Cancellation
 * is checked after loading and again after the checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Activities;
using Raven.Client;

namespace CalvaDor.Tasks.Health
{
    public class HealthControllerActivity : Activity<HealthControllerActivity.Message>
    {
        public class Message : StartControllerMessage
        {
        }

        readonly IUnitOfWorkFactory unitOfWork;

        public HealthControllerActivity(IUnitOfWorkFactory unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public override async Task Execute(Message message)
        {
            // May contain several machines sharing one endpoint; the Distinct below relies on
            // endpoint equality to collapse them.
            var machinesToCheck = GetMachinesToCheck();
            EnsureNotCanceled();
            var machineEndpoints = machinesToCheck.Select(m => m.Endpoint).Distinct().ToArray();

            Log.Info("The following Tentacles will be checked:");
            var checkMessages = new List<CheckTentacleHealthActivity.Message>();
            foreach (var machine in machineEndpoints)
            {
                Log.Info(" - " + machine);
                var checkMessage = new CheckTentacleHealthActivity.Message
                {
                    Name = "Checking " + machine.Uri + "...",
                    MachineToCheck = machine
                };
                checkMessages.Add(checkMessage);
            }

            Log.Info("Begin health checks");
            // Each message's Result is read right after this await, so the checks must have
            // finished and filled it by then.
            await Runtime.Execute(checkMessages, background: 20);

            EnsureNotCanceled();
            // healthResults[i] belongs to machineEndpoints[i], because the messages were built in
            // that order.
            var healthResults = checkMessages.Select(x => x.Result).ToList();
            // Results line up with distinct endpoints, so each machine takes the result of its
            // own endpoint.
            StoreResults(machinesToCheck.Select(m => healthResults[Array.IndexOf(machineEndpoints, m.Endpoint)]).ToList(), machinesToCheck.Select(x => x.Id).ToArray());

            // The summary gets one entry per distinct endpoint, not per machine: three machines on
            // two endpoints give two checks, two summary entries and three stored statuses.
            var summary = new LogSummaryActivity.Message
            {
                Name = "Summary",
                HealthResults = healthResults
            };

            await Runtime.Execute(summary);

            Log.Info("Health check complete!");
        }

        List<Machine> GetMachinesToCheck()
        {
            List<Machine> results = null;
            unitOfWork.InSession(session =>
            {
                // Include lets each Load below be served from the session without a separate round
                // trip; disabled machines are filtered only after loading, so they are neither
                // checked nor updated.
                results = session.Query<MachinesByEnvironment.Result, MachinesByEnvironment>()
                    .AsProjection<MachinesByEnvironment.Result>()
                    .Include(m => m.MachineId)
                    .FetchAll()
                    .Select(e => session.Load<Machine>(e.MachineId))
                    .Where(m => !m.Disabled)
                    .ToList();
            });
            return results;
        }

        private void StoreResults(List<TentacleHealth> healthResults, string[] machineIds)
        {
            unitOfWork.InSession(session =>
            {
                // machines[i] is paired with healthResults[i]; both lists were built from
                // machinesToCheck in the same order.
                var machines = session.Load<Machine>(machineIds);
                for (var i = 0; i < healthResults.Count; i++)
                {
                    var result = healthResults[i];
                    var machine = machines[i];

                    // An error takes precedence and marks the machine Unhealthy with the error
                    // message; otherwise the status comes from Health.Status, which is read
                    // without a null check.
                    if (result.Error != null)
                    {
                        machine.TentacleStatus.HealthStatus = HealthStatus.Unhealthy;
                        machine.TentacleStatus.StatusSummary = result.Error.Message;
                    }
                    else
                    {
                        machine.TentacleStatus.StatusSummary = result.Health.Status.StatusSummary;
                        machine.TentacleStatus.HealthStatus = result.Health.Status.HealthStatus;
                    }

                    // Left as before when a failed check carries no Health.
                    if (result.Health != null)
                        machine.TentacleStatus.CurrentVersion = result.Health.CurrentVersion;
                    // The timestamp is set only when a current task exists; otherwise the previous
                    // Updated value stays.
                    if (Core.Tasks.Executor.CurrentTask != null)
                        machine.TentacleStatus.Updated = Core.Tasks.Executor.CurrentTask.StartTime.GetValueOrDefault();
                    // Apps are cleared on every check, so a failed check with no Health leaves the
                    // machine with no apps.
                    machine.TentacleStatus.Apps.Clear();

                    if (result.Health != null && result.Health.Apps != null)
                    {
                        foreach (var app in result.Health.Apps)
                        {
                            // Each app's own status is overwritten with the machine-level status
                            // and summary.
                            app.CurrentStatus.HealthStatus = result.Health.Status.HealthStatus;
                            app.CurrentStatus.HealthSummary = result.Health.Status.StatusSummary;
                            machine.TentacleStatus.Apps.Add(app);
                        }
                    }
                }
            });
        }
    }
}
