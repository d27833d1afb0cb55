/*
 * Builds StartScriptCommand objects for scripts that run on the server itself. Each method loads
 * an embedded PowerShell bootstrapper through the inherited LoadScript and fills its {{...}}
 * placeholders with the precondition checks, CalamariVersion and script details. It then attaches
 * the target manifest and the task id taken from the injected task context. Isolation is always
 * NoIsolation.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Tentacles;

namespace Octopus.Worker.Server
{
    public class ServerScriptCommandFactory : CommandFactory, IServerScriptCommandFactory
    {
        readonly ITaskContext taskContext;

        public ServerScriptCommandFactory(IBundledPackageStore bundledPackageStore, ITaskContext taskContext) : base(bundledPackageStore)
        {
            this.taskContext = taskContext;
        }

        public StartScriptCommand RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // The user body goes in with the bootstrapper and its syntax, and {{ScriptFile}} gets
            // "Script." plus the extension that the syntax reports.
            var scriptBootstrapper = LoadScript("CalamariRunServerScript.ps1");
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(scriptBootstrapper, scriptBody, syntax)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{ScriptFile}}", "Script." + syntax.GetExtension())
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        public StartScriptCommand RunScriptFromPackage(StoredPackage storedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // Unlike RunScript, no user body is attached: the bootstrapper itself is the body. It
            // is pointed at the stored package's full path, the script file inside that package,
            // and the parameters as formatted for PowerShell by ScriptParametersPlaceholder.
            var scriptBootstrapper = LoadScript("CalamariRunServerScriptFromPackage.ps1");
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBootstrapper)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", storedPackage.FullPath)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithReplacementInScriptBody("{{ScriptParameters}}", ScriptParametersPlaceholder.ValueForPowerShell(scriptParameters))
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }
    }
}
