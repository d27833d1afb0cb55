/*
 * Runs a script action either in the server process or on a remote machine through a worker.
 * Execute picks the server path when there is no machine or the machine is in-process. Both paths
 * read the script source from the target manifest variables: a raw body, a file inside a package,
 * or an inline body with a syntax. Output variables are stored against the machine before the
 * result is checked.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Calamari;
using CalvaDor.Orchestration.Deploy.Precondition;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker;
using Octopus.Worker.Common;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;
using Octostache;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.Deploy.Script
{
    public class ScriptActionHandler : IWorkerActionHandler, IServerActionHandler
    {
        readonly IExecuteCommand executeCommand;
        readonly IWorkerFactory workerFactory;
        readonly ILocalScriptRunner localScriptRunner;
        readonly Worker.Server.IServerScriptCommandFactory serverScriptCommandFactory;
        readonly IEnumerable<ITargetPreconditionCheck> standardPreconditionChecks;
        readonly ILog log = global::Octopus.Shared.Diagnostics.Log.Octopus();

        public ScriptActionHandler(IWorkerFactory workerFactory, Worker.Server.IServerScriptCommandFactory serverScriptCommandFactory, ILocalScriptRunner localScriptRunner, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand)
        {
            this.workerFactory = workerFactory;
            this.localScriptRunner = localScriptRunner;
            this.serverScriptCommandFactory = serverScriptCommandFactory;
            this.executeCommand = executeCommand;
            
            // The only standard check is the ServerActionHandler precondition. taskContext and
            // localCalamari are used just to build it and are not kept as fields.
            standardPreconditionChecks = new List<ITargetPreconditionCheck>
            {
                new ServerActionHandlerCalamariTargetPreconditionCheck(taskContext, localCalamari),
            };
        }

        /// <summary>
        /// Server entry point: the null machine sends the call down the ExecuteOnServer path.
        /// </summary>
        public void Execute(ActionCommand command)
        {
            Execute(command, null);
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            var targetManifest = command.GetTargetManifest(machine);

            // The null test comes first, so IsInProcess is read only for a real machine. An
            // in-process machine runs on the server just like the machineless call.
            var result = machine == null || machine.IsInProcess ? 
                ExecuteOnServer(command, targetManifest, standardPreconditionChecks) : 
                ExecuteOnTarget(command, machine, targetManifest);

            command.StoreOutputVariables(result.OutputVariables, machine);

            result.EnsureSuccessful();
        }

        ScriptResult ExecuteOnTarget(ActionCommand command, Machine machine, TargetManifest targetManifest)
        {
            log.Info($"Executing script on '{machine.Name}'");

            var variables = targetManifest.GetVariables();

            var worker = workerFactory.CreateWorker(machine);
            // Raw mode is checked before the package source. A raw action whose ScriptSource is
            // 'Package' therefore still runs the inline body through RunScriptRaw.
            if (IsScriptRaw(variables))
            {
                return worker.RunScriptRaw(GetScriptBody(variables));
            }

            if (IsScriptInPackage(variables))
            {
                return worker.RunScriptFromPackage(command.GetStagedPackage(machine),
                    variables.Get(SpecialVariables.Action.Script.ScriptFileName),
                    variables.Get(SpecialVariables.Action.Script.ScriptParameters),
                    targetManifest);
            }

            return worker.RunScript(GetScriptBody(variables), GetScriptSyntax(variables), targetManifest, false);

        }

        ScriptResult ExecuteOnServer(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // The script is chosen inside the delegate, so the raw-script exception and any syntax
            // parse error arise only when executeCommand invokes it. The same precondition checks
            // go to both the command factory and executeCommand.
            return executeCommand.ExecuteCommand(() =>
            {
                var variables = targetManifest.GetVariables();
                if (IsScriptRaw(variables))
                {
                    throw new InvalidOperationException("Cannot run raw scripts on the server");
                }

                // Package scripts use command.GetServerPackage(), not a machine's staged package.
                var command2 = IsScriptInPackage(variables)
                    ? serverScriptCommandFactory.RunScriptFromPackage(command.GetServerPackage(),
                        targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptFileName),
                        variables.Get(SpecialVariables.Action.Script.ScriptParameters), targetManifest,
                        preconditionChecks)
                    : serverScriptCommandFactory.RunScript(GetScriptBody(variables), GetScriptSyntax(variables),
                        targetManifest, preconditionChecks);

                return localScriptRunner.Run(command2);
            }, preconditionChecks);
        }

        /// <summary>
        /// This is a case-sensitive ordinal match. 'Package' selects the package source, while
        /// 'package' or an unset value means an inline script.
        /// </summary>
        static bool IsScriptInPackage(VariableDictionary variables)
        {
            var scriptSource = variables.Get(SpecialVariables.Action.Script.ScriptSource);
            return "Package".Equals(scriptSource);
        }

        static bool IsScriptRaw(VariableDictionary variables)
        {
            return variables.GetFlag(SpecialVariables.UseRawScript);
        }

        /// <summary>
        /// An unset Syntax falls back to PowerShell. Enum.Parse here is case-sensitive and throws
        /// for a name that is not a ScriptSyntax member.
        /// </summary>
        static ScriptSyntax GetScriptSyntax(VariableDictionary variables)
        {
            return (ScriptSyntax)Enum.Parse(typeof(ScriptSyntax), variables.Get(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString()));
        }

        /// <summary>
        /// An Octostache evaluation error is only logged at verbose level, and the body that came
        /// back is still returned.
        /// </summary>
        string GetScriptBody(VariableDictionary properties)
        {
            string error;
            var body = properties.Get(SpecialVariables.Action.Script.ScriptBody, out error);
            if (!string.IsNullOrEmpty(error))
                log.Verbose($"Parsing script body with Octostache returned the following error: `{error}`");
            return body;
        }
    }
}
