/*
 * Builds the StartScriptCommands that run Azure work through Calamari. Each method loads one
 * PowerShell template by name and fills its {{...}} placeholders with the precondition fragment,
 * the Calamari version and its own paths or names. It then sets full isolation, the target
 * manifest and the current task id. RunScript wraps a user script in a bootstrap script.
 * DeployAzureResourceGroup either points at template files inside a package or sends inline
 * template text as extra files. LoadScript, CalamariVersion and the precondition conversion are
 * inherited members.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Tentacles;

namespace Octopus.Worker.Azure
{
    public class AzureCommandFactory : CommandFactory, IAzureCommandFactory
    {
        /// <summary>
        /// Supplies the task id stamped on every command built here.
        /// </summary>
        readonly ITaskContext taskContext;

        public AzureCommandFactory(IBundledPackageStore bundledPackageStore, ITaskContext taskContext)
            : base(bundledPackageStore)
        {
            this.taskContext = taskContext;
        }

        public StartScriptCommand RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // The loaded bootstrap becomes the command's script body, while the user's script and
            // its syntax are handed to WithBootstrappedScript separately.
            var bootstrapScript = LoadScript("CalamariRunAzurePowerShell.ps1");
            
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(bootstrapScript, scriptBody, syntax)
                .WithScriptBody(bootstrapScript)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{ScriptFile}}", "Script." + syntax.GetExtension())
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        public StartScriptCommand RunScriptFromPackage(string packagePath, string scriptFileName, string scriptParameters, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariRunAzurePowerShellFromPackage.ps1");
            
            // Unlike RunScript, the loaded template is the whole body; the package path, the
            // script file name and the parameters go in only through placeholders.
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", packagePath)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithReplacementInScriptBody("{{ScriptParameters}}", ScriptParametersPlaceholder.ValueForPowerShell(scriptParameters))
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Differs from DeployAzureCloudService and DeployAzureServiceFabricApp only in the
        /// template it loads; all three fill the precondition, Calamari version and package file
        /// placeholders.
        /// </summary>
        public StartScriptCommand DeployAzureWebApp(string packagePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariDeployAzureWebApp.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", packagePath)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        public StartScriptCommand DeployAzureCloudService(string packagePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariDeployAzureCloudService.ps1");
            
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", packagePath)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        public StartScriptCommand DeployAzureServiceFabricApp(string packagePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariDeployAzureServiceFabricApp.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", packagePath)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        public StartScriptCommand DeployAzureResourceGroup(string package, string template, string templateParameters, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // A blank or whitespace package name means the template and the parameters arrive as
            // text rather than as file names inside a package.
            var isFromPackage = !string.IsNullOrWhiteSpace(package);

            var scriptBody = LoadScript("CalamariDeployAzureResourceGroup.ps1");

            var command = new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", isFromPackage ? package : "")
                .WithReplacementInScriptBody("{{TemplateFile}}", isFromPackage ? template : "template.json")
                .WithReplacementInScriptBody("{{TemplateParametersFile}}", isFromPackage ? templateParameters : "parameters.json")
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId);

            // From a package, the file names already point inside it, so no files are attached.
            if (isFromPackage)
                return command.Build();

            // Inline case: the template and parameter text are encoded as UTF-8 with a byte order
            // mark and sent as template.json and parameters.json. These match the names written
            // into the placeholders above, so renaming one side without the other breaks the link.
            var templateContent = template.EncodeInUtf8Bom();
            var templateParametersContent = templateParameters.EncodeInUtf8Bom();

            return command
                .WithFiles(
                    new ScriptFile("template.json", Halibut.DataStream.FromBytes(templateContent)),
                    new ScriptFile("parameters.json", Halibut.DataStream.FromBytes(templateParametersContent)))
                .Build();
        }
    }
}
