/*
 * Runs a script as the AdHocScript task, in parallel, on each selected machine whose endpoint
 * supports the script console. Execute finds and filters the machines, then LoadScript fills the
 * shared script, syntax and template fields, either from the task arguments or from a stored
 * action template whose script and version are written back onto the server task. Machine and
 * account variables are scoped to each machine's id and merged with unscoped property variables
 * into one collection, from which each machine's run selects its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Versioning;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Mappings;
using CalvaDor.Storage.Model;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.ScriptConsole
{
    [TaskController("AdHocScript", typeof(ScriptTaskArguments))]
    public class ScriptTaskController : ITaskController
    {
        readonly ILogWithContext log = Log.Octopus();

        private readonly ScriptTaskArguments arguments;
        private readonly IWorkerFactory workerFactory;
        private readonly IMachineFinder machineFinder;
        private readonly ITaskContext taskContext;
        private readonly IRelationalTransaction transaction;
        private readonly IRelationalStore store;
        /// <summary>
        /// Set by LoadScript and read by every parallel run; template stays null when the script
        /// comes straight from the arguments.
        /// </summary>
        private PropertyValue script;
        private PropertyValue syntax;
        private ActionTemplate template;

        public ScriptTaskController(
            ScriptTaskArguments arguments, 
            IWorkerFactory workerFactory, 
            IMachineFinder machineFinder, 
            ITaskContext taskContext,
            IRelationalTransaction transaction,
            IRelationalStore store)
        {
            this.arguments = arguments;
            this.workerFactory = workerFactory;
            this.machineFinder = machineFinder;
            this.taskContext = taskContext;
            this.transaction = transaction;
            this.store = store;
        }

        public void Execute()
        {
            var machines = machineFinder.FindAll(arguments.CreateMachineCriteria());

            // remove any machines that don't explicitly opt into the script console
            foreach (var machine in machines.Where(x => !x.Endpoint.ScriptConsoleSupported).ToList())
            {
                log.Info($"Running scripts via the console is not supported on {machine.Name}");
                machines.Remove(machine);
            }

            // This return comes before LoadScript, so when no machine qualifies no template is
            // loaded and the server task arguments are not rewritten.
            if (machines.Count == 0)
            {
                log.Warn("There are no active target machines.");
                return;
            }

            // LoadScript must precede CollectPropertyVariables, because certificate expansion
            // there reads the template field it sets.
            LoadScript();

            var variables = new VariableCollection();

            CollectTargetVariables(variables, machines);
            CollectPropertyVariables(variables);

            // All runs share the one variables collection, and each plan step is named "Run script
            // on: <machine name>".
            OctoParallel.ForEach(
                machines.Select(m => new {m, name = "Run script on: " + m.Name}).Select(a => Planned.Create(a.m, a.name)),
                MaxParallelism.DefaultForMixedTasks,
                machine => RunScriptOnMachine(machine, variables),
                taskContext);
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        private void LoadScript()
        {
            if (arguments.ActionTemplateId == null)
            {
                script = arguments.ScriptBody;
                syntax = arguments.Syntax.ToString();
            }
            else
            {
                LoadActionTemplate();
            }
        }

        private void LoadActionTemplate()
        {
            template = transaction.LoadRequired<ActionTemplate>(arguments.ActionTemplateId);
            template.Properties.TryGetValue(SpecialVariables.Action.Script.ScriptBody, out script);
            // A template without a syntax property falls back to PowerShell; a missing, empty or
            // whitespace script body ends the task with a controlled failure.
            if (!template.Properties.TryGetValue(SpecialVariables.Action.Script.Syntax, out syntax))
                syntax = ScriptSyntax.PowerShell.ToString();

            if (string.IsNullOrWhiteSpace(script?.Value))
                throw new ControlledFailureException("Step templates that do not include a script body are currently not supported");

            // In a separate transaction that is committed at once, the resolved script, syntax,
            // template version and template name are stored on this task's ServerTask arguments.
            using (var writeTransaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ScriptTaskController)}.{nameof(LoadActionTemplate)}"))
            {
                var task = writeTransaction.LoadRequired<ServerTask>(taskContext.TaskId);
                task.Arguments["ScriptBody"] = script.Value;
                task.Arguments["Syntax"] = syntax.Value;
                task.Arguments["ActionTemplateVersion"] = template.Version;
                task.Arguments["ActionTemplateName"] = template.Name;
                writeTransaction.Update(task);
                writeTransaction.Commit();
            }
        }

        private void CollectTargetVariables(VariableCollection variables, ICollection<Machine> machines)
        {
            foreach (var machine in machines)
            {
                var machineVariables = new VariableCollection();
                machine.ContributeVariables(machineVariables);

                if (machine.Endpoint is IEndpointWithAccount accountEndpoint)
                    transaction
                       .Load<Account>(accountEndpoint.AccountId)
                       .ContributeVariables(machineVariables);

                // Each machine and account variable is copied with a Machine scope of this
                // machine's id, so the merged collection can hold same-named variables for many
                // machines.
                foreach (var variable in machineVariables)
                    variables.Add(variable.Duplicate(v => v.SetScope(new ScopeSpecification(ScopeField.Machine, new ScopeValue(machine.Id)))));
            }
        }

        private void CollectPropertyVariables(VariableCollection variables)
        {
            if (arguments.Properties == null)
                return;

            foreach (var property in arguments.Properties)
            {
                // A property becomes an unscoped variable; a property matching a certificate
                // parameter also adds the variables expanded from that certificate.
                var variable = new VariableDeclaration(property.Key, property.Value);
                variables.Add(variable);
                variables.AddRange(ExpandTypedParameterIfNecessary(variable));
            }
        }

        private IEnumerable<VariableDeclaration> ExpandTypedParameterIfNecessary(VariableDeclaration variable)
        {
            // Applies only when a template was loaded and one of its parameters with this variable
            // name is a certificate; the variable's value is then loaded as the certificate id.
            // Otherwise an empty list is returned.
            if (template != null &&
                template.Parameters.Any(p => p.VariableName == variable.Name && p.IsCertificate()))
            {
                return transaction.LoadRequired<Certificate>(variable.Value)
                    .ExpandVariable(variable);
            }

            return new List<VariableDeclaration>();
        }

        static string[] GetSensitiveValues(VariableCollection variables)
        {
            // Gathers sensitive values from the whole collection, other machines' variables
            // included, for each run's log context.
            return variables.Where(v => v.IsSensitive).Select(v => v.Value).ToArray();
        }

        private string GetTargetVariablePassword(Machine machine)
        {
            // Only offline drop endpoints carry an encryption password; any other endpoint, or a
            // null machine, gives null.
            return (machine?.Endpoint as OfflineDropEndpoint)?.SensitiveVariablesEncryptionPassword;
        }

        void RunScriptOnMachine(Machine machine, VariableCollection variables)
        {
            var scenario = new ScopeScenario(new ScopeSpecification(ScopeField.Machine, new ScopeValue(machine.Id)));
            // The scenario names this machine's id, which matches the Machine scope given to its
            // variables in CollectTargetVariables.
            var manifest = new TargetManifest(variables.Select(scenario), GetTargetVariablePassword(machine));

            using (log.WithinBlock(log.CurrentContext.WithSensitiveValues(GetSensitiveValues(variables))))
            {
                // Enum.Parse throws if the syntax string is not a ScriptSyntax name; the exit code
                // is logged before EnsureSuccessful, so it appears even for a failing run.
                var result = workerFactory.CreateWorker(machine).RunScript(script.Value, (ScriptSyntax) Enum.Parse(typeof (ScriptSyntax), syntax.Value), manifest, true);
                log.Info("Exit code: " + result.ExitCode);
                result.EnsureSuccessful();
            }
        }
    }
}
