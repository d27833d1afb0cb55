/*
 * Runs a script step on every machine in the environment that matches the step's destination
 * roles, one child activity per machine. The available machines are logged first. With no
 * machines, the step is skipped with a warning and does not fail. Otherwise the child activities
 * run together, limited by a step-level parallelism variable.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Deploy
{
    public class RunScriptActivity : Activity<RunScriptActivity.Message>
    {
        public override async System.Threading.Tasks.Task Execute(Message message)
        {
            var context = message.Context;
            var step = message.Step;

            Log.DebugFormat("Finding {0} machines in the following role(s): {1}", context.Environment.Name, string.Join(", ", step.DestinationRoles));
            var machines = context.GetMachines(step);

            Log.Debug("Found machines:");
            foreach (var machine in machines)
            {
                Log.DebugFormat(" - {0} ({1})", machine.Name, machine.Uri);
            }
            EnsureNotCanceled();

            // Having no matching machines is treated as a skip, not an error.
            if (machines.Count == 0)
            {
                Log.WarnFormat("This step will be skipped because there are no machines in the environment '{0}' in the following role(s): {1}.", context.Environment.Name, string.Join(", ", step.DestinationRoles));
                return;
            }
            var executions = machines.Select(tentacle => new RunScriptOnTentacleActivity.Message()
            {
                Name = string.Format("Execute step {0} against machine {1}", step.Name, tentacle.Name),
                Context = context,
                Step = step,
                Machine = tentacle
            }).ToList();

            // Machine is left null so that only step-level values decide the parallelism, not the
            // values of any one machine.
            var overides = context.GatherVariables(new VariableCriteria() { Machine = null, Step = step });
            var parallelism = overides.GetInt32(Octopus.Shared.Contracts.SpecialVariables.MaxParallelism);

            EnsureNotCanceled();

            Log.InfoFormat("Execute step {0}", step.Name);
            // When the variable is unset, GetInt32 returns null and 0 is passed as the limit.
            await Runtime.Execute(executions, parallelism ?? 0);

            Log.Info("Step completed");
        }

        public class Message : ActivityMessage
        {
            public IDeploymentContext Context { get; set; }
            public ScriptStep Step { get; set; }
        }
    }
}
