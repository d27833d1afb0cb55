/*
 * Runs an Azure action as a local script. It collects the action's variables, then adds the
 * configured Azure PowerShell module path and the chosen account's variables. It then has the
 * subclass build a start-script command from a target manifest of those variables, and runs that
 * command through the command executor with one standard precondition check. The server entry
 * point passes on to the worker entry point with a null machine, and output variables are stored
 * before success is checked.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Variables;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.Calamari;
using CalvaDor.Orchestration.Deploy.Precondition;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Azure;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public abstract class AzureActionHandlerBase : IServerActionHandler, IWorkerActionHandler
    {
        protected IOctopusFileSystem FileSystem { get; set; }
        protected IScriptWorkspaceFactory WorkspaceFactory { get; set; }
        private readonly IExecuteCommand executeCommand;
        private readonly ILocalScriptRunner scriptRunner;
        protected AzureCommandFactory CommandFactory { get; private set; }
        protected IRelationalStore RelationalStore { get; }
        private readonly IAzurePowerShellModuleConfiguration azurePowerShellConfiguration;
        private readonly ILocalCalamari localCalamari;
        private readonly ITaskContext taskContext;
        private readonly ILog log = Log.Octopus();
        private readonly IEnumerable<ITargetPreconditionCheck> standardPreconditionChecks;
 
        protected AzureActionHandlerBase(IScriptWorkspaceFactory workspaceFactory,
            IOctopusFileSystem fileSystem,
            IBundledPackageStore bundledPackageStore,
            ILocalScriptRunner scriptRunner,
            IRelationalStore relationalStore,
            IAzurePowerShellModuleConfiguration azurePowerShellConfiguration,
            ILocalCalamari localCalamari,
            ITaskContext taskContext,
            IExecuteCommand executeCommand)
        {
            this.WorkspaceFactory = workspaceFactory;
            this.FileSystem = fileSystem;
            this.scriptRunner = scriptRunner;
            this.azurePowerShellConfiguration = azurePowerShellConfiguration;
            this.localCalamari = localCalamari;
            this.taskContext = taskContext;
            this.executeCommand = executeCommand;
            RelationalStore = relationalStore;
            // The bundled package store is used only to build this factory; subclasses reach the
            // factory through CommandFactory.
            CommandFactory = new AzureCommandFactory(bundledPackageStore, taskContext);
            // This single-item list goes both to the subclass when it builds the start command and
            // to the executor that runs it.
            standardPreconditionChecks = new List<ITargetPreconditionCheck>
            {
                new AzureActionHandlerCalamariTargetPreconditionCheck(taskContext, localCalamari)
            };
        }

        public void Execute(ActionCommand command)
        {
            // The server path has no target, so variables are gathered for a null machine.
            Execute(command, null);
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            var variables = command.GetVariables(machine);
            // Both contributions must happen before the TargetManifest is built from this
            // collection; otherwise the script would lack the module path and account values.
            ContributePowerShellModulePathVariable(variables);
            ContributeAccountVariables(variables);
            var result = ExecuteCommand(CreateStartScriptCommand(command,  new TargetManifest(variables), standardPreconditionChecks), standardPreconditionChecks);
            // Outputs are stored before EnsureSuccessful, so they are recorded whatever that check
            // then does with the result.
            command.StoreOutputVariables(result.OutputVariables);
            result.EnsureSuccessful();
        }

        private ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // The run is passed as a delegate instead of being started here, so the executor
            // invokes it together with the given checks.
            return executeCommand.ExecuteCommand(() => scriptRunner.Run(command), preconditionChecks);
        }

        protected abstract StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        protected virtual void ContributeAccountVariables(VariableCollection variables)
        {
            var accountId = variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Azure.AccountId);
            log.Verbose($"Using account ID '{accountId}'");
            using (var trans = RelationalStore.BeginTransaction())
            {
                // The account variable may hold an ID or a name. A load by ID is tried first, and
                // only when it yields null is the value looked up by name.
                var account = trans.Load<Account>(accountId) ?? GetAccountByName(accountId);
                account.ContributeVariables(variables);
            }
        }

        private Account GetAccountByName(string accountName)
        {
            using (var trans = RelationalStore.BeginTransaction())
            {
                // Matches the exact Name column and takes the first row, so if names are
                // duplicated the row order decides which account is used.
                return trans.Query<Account>()
                    .Where("[Name] = @accountName")
                    .Parameter("accountName", accountName)
                    .First();
            }
        }

        private void ContributePowerShellModulePathVariable(VariableCollection variables)
        {
            var module = azurePowerShellConfiguration.AzurePowerShellModule;
            // A blank or whitespace setting leaves the module path variable unset. A real value is
            // added as non-sensitive.
            if (!string.IsNullOrWhiteSpace(module))
                variables.Add(SpecialVariables.Action.Azure.PowershellModulePath, module, sensitive: false);
        }
    }
}
