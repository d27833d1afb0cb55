/*
 * Runs a script action locally on the server, whatever machine is passed. Each call builds the
 * variables for the machine, gets a script workspace keyed by a ticket made from the current task
 * id, and wraps the variables in a new TargetManifest. The script comes from a server package or
 * from an inline body and syntax. It runs through executeCommand with the standard precondition
 * check, and its output variables are stored before the result is checked. The workspace is
 * deleted afterwards even when running or checking the script throws.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Calamari;
using CalvaDor.Orchestration.Deploy.Precondition;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Common;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.Deploy.Script
{
    public class ServerScriptActionHandler : IServerActionHandler, IWorkerActionHandler
    {
        readonly IExecuteCommand executeCommand;
        readonly IScriptWorkspaceFactory workspaceFactory;
        readonly ILocalScriptRunner scriptRunner;
        readonly ILocalCalamari localCalamari;
        readonly Worker.Server.IServerScriptCommandFactory commandFactory;
        readonly ITaskContext taskContext;
        readonly ILogWithContext log = global::Octopus.Shared.Diagnostics.Log.Octopus();
        readonly IEnumerable<ITargetPreconditionCheck> standardPreconditionChecks;

        public ServerScriptActionHandler(IScriptWorkspaceFactory workspaceFactory, ILocalScriptRunner scriptRunner, ILocalCalamari localCalamari, Worker.Server.IServerScriptCommandFactory commandFactory, ITaskContext taskContext, IExecuteCommand executeCommand)
        {
            this.workspaceFactory = workspaceFactory;
            this.scriptRunner = scriptRunner;
            this.localCalamari = localCalamari;
            this.commandFactory = commandFactory;
            this.taskContext = taskContext;
            this.executeCommand = executeCommand;
            
            standardPreconditionChecks = new List<ITargetPreconditionCheck>
            {
                new ServerActionHandlerCalamariTargetPreconditionCheck(taskContext, localCalamari),
            };
        }

        public void Execute(ActionCommand command)
        {
            Execute(command, null);
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            // The machine only scopes the variables and the stored outputs; it never decides where
            // the script runs.
            var variables = command.GetVariables(machine);

            var ticket = ScriptTicket.Create(taskContext.TaskId);
            var workspace = CreateWorkspace(ticket, variables);

            var targetManifest = new TargetManifest(variables);
            // The == comparison is ordinal and case-sensitive, so only the exact value 'Package'
            // selects the package branch. Unlike ScriptActionHandler, there is no raw-script
            // branch.
            var isScriptInPackage = variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Script.ScriptSource) == "Package";
            try
            {
                var variableDictionary = targetManifest.GetVariables();
                // The inline body is read with a plain Get, and a missing Syntax defaults to
                // PowerShell. An unknown syntax name makes Enum.Parse throw, and that exception
                // still passes through the finally block.
                var command2 = isScriptInPackage
                    ? commandFactory.RunScriptFromPackage(command.GetServerPackage(),
                        variableDictionary.Get(SpecialVariables.Action.Script.ScriptFileName),
                        variableDictionary.Get(SpecialVariables.Action.Script.ScriptParameters), targetManifest, standardPreconditionChecks)
                    : commandFactory.RunScript(variableDictionary.Get(SpecialVariables.Action.Script.ScriptBody), (ScriptSyntax)Enum.Parse(typeof(ScriptSyntax), variableDictionary.Get(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString())), targetManifest, standardPreconditionChecks);
                var result = ExecuteCommand(command2, standardPreconditionChecks);

                command.StoreOutputVariables(result.OutputVariables, machine);

                result.EnsureSuccessful();
            }
            finally
            {
                // The workspace is created before the try, so an exception from CreateWorkspace
                // never reaches this Delete.
                workspace.Delete();
            }
        }

        /// <summary>
        /// Virtual so a subclass can build the workspace differently. This version uses only the
        /// ticket and ignores the variables.
        /// </summary>
        protected virtual IScriptWorkspace CreateWorkspace(ScriptTicket scriptTicket, VariableCollection variables)
        {
            return workspaceFactory.GetWorkspace(scriptTicket);
        }

        ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return executeCommand.ExecuteCommand(() => scriptRunner.Run(command), preconditionChecks);
        }
    }
}
