/*
 * Shared base for the Docker steps. Each subclass supplies a PowerShell script name, a Bash script
 * name and an Action override that turns a script body plus the step variables into the final
 * script. GetCalamariCommand loads both scripts from embedded resources, passes each through
 * Action and attaches the results as the PowerShell and Bash bodies of a run-script command.
 * Scripts are read again on every call; the only state kept is the two file names and the script
 * builder.
 */
using System;
using System.IO;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public abstract partial class DockerActionHandlerBase : IActionHandler
    {
        public DockerActionHandlerBase(DockerScriptBuilder dockerScriptBuilder, string powerShellFileName, string bashFileName)
        {
            DockerScriptBuilder = dockerScriptBuilder;
            this.powerShellFileName = powerShellFileName;
            this.bashFileName = bashFileName;
        }
#pragma warning disable CS0414
        readonly string powerShellFileName;
#pragma warning restore CS0414
        readonly string bashFileName;

        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;

        public bool CanRunOnDeploymentTarget => true;

        protected string LoadScript(string fileName)
        {
            // Resources are looked up beside DockerRunActionHandler for every subclass, so all
            // Docker scripts must be embedded under that namespace's Scripts folder. For
            // DockerRun.ps1 the name becomes
            // CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker.Scripts.DockerRun.ps1.
            var type = typeof(DockerRunActionHandler);

            try
            {
                var filePath = $"{type.Namespace}.Scripts.{fileName}";

                // A missing resource gives a null stream, and the null-forgiving operator only
                // silences the compiler warning. The StreamReader constructor then throws
                // ArgumentNullException, which the catch below handles.
                using var resourceStream = type.Assembly.GetManifestResourceStream(filePath)!;
                using var reader = new StreamReader(resourceStream);
                return reader.ReadToEnd();
            }
            catch (ArgumentNullException ex)
            {
                // Rethrown with the full resource name so that a misspelled or unembedded script
                // can be identified; the original exception is kept as the inner exception.
                throw new ArgumentNullException($"This is most likely because the script {type.Namespace}.Scripts.{fileName} does not exist", ex);
            }
        }

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        public ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // Both bodies are always attached, one under each script syntax key, and neither is
            // marked sensitive. Each is the loaded file after the subclass's Action has rewritten
            // it.
            return context.CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), Action(LoadScript(powerShellFileName), context.Variables), isSensitive: false)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), Action(LoadScript(bashFileName), context.Variables), isSensitive: false);
        }
    }
}
