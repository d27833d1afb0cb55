/*
 * Builds the command for the step that copies a staged package into a transfer directory on the
 * target. The package path is read from the deployment variables and reduced to a friendly package
 * file name. Normally a Calamari transfer-package command is built. When raw script mode is set, a
 * PowerShell script and a Bash script are instead loaded from embedded resources and filled in by
 * placeholder replacement. Both scripts are wrapped in a raw shell command that also declares
 * output variables describing where the package lands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public class PackageTransferActionHandler : IActionHandler
    {
        readonly IUrlEncoder urlEncoder;

        public string Id { get; } = SpecialVariables.Action.Package.TransferPackageActionTypeName;

        public string Name { get; } = "Transfer a Package";

        public string Description { get; } = "Transfer a package to a target via an external or built-in feed.";

        public string? Keywords => null;

        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;

        public ActionHandlerCategory[] Categories { get; } =
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package
        };

        public IEnumerable<string>? Features => null;

        public PackageTransferActionHandler(IUrlEncoder urlEncoder)
        {
            this.urlEncoder = urlEncoder;
        }

        /// <summary>
        /// Reads an embedded resource named Scripts.&lt;fileName&gt; relative to the given type. An
        /// ArgumentNullException from the reader is rethrown with a message naming the full
        /// resource path, keeping the original as the inner exception.
        /// </summary>
        protected static string LoadScript(Type parentLocation, string fileName)
        {
            try
            {
                return ResourceReader.Read(parentLocation, $"Scripts.{fileName}");
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentNullException(
                    $"This is most likely because the script {parentLocation.Namespace}.Scripts.{fileName} does not exist",
                    e);
            }
        }

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Accepts either an absolute URI or a file path. For a URI the last path segment is
            // URL-decoded, e.g. ".../pkgs/My%20App.1.0.0.zip" gives "My App.1.0.0.zip". Anything
            // else goes through Path.GetFileName.
            string GetFilenameFromPath(string path)
            {
                if (!Uri.TryCreate(path, UriKind.Absolute, out var uri))
                {
                    return Path.GetFileName(path);
                }

                return urlEncoder.UrlDecode(uri.Segments.Last());
            }

            var path = context.Variables.Get(SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath);
            // The file name is parsed as a package name and rendered back in its friendly form.
            // That value becomes the original-file-name variable and is the name substituted into
            // the raw scripts.
            var packageFileName = PackageName.ToFriendlyName(PackageName.FromFile(GetFilenameFromPath(path)));

            taskLog.Info($"Transferring staged package '{path}'");

            if (context.Variables.GetFlag(KnownVariables.UseRawScript))
            {
                // Raw scripts are refused for the Kubernetes agent target type before any script
                // resource is loaded.
                if (context.DeploymentTargetType == KubernetesConstants.KubernetesTentacleDeploymentTargetType)
                {
                    throw new NotSupportedException("The Kubernetes agent does not support raw script execution for the Package Transfer step.");
                }
                
                return GetRawShellCommand(context, path, packageFileName);
            }
            // The bypass-mutex setting is copied onto the command, defaulting to the string
            // "False" when unset.
            return context.CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.TransferPackage)
                .WithVariable(SpecialVariables.BypassDeploymentMutex,
                    context.Variables.Get(SpecialVariables.BypassDeploymentMutex, "False"))
                .WithVariable(SpecialVariables.Action.Package.OriginalFileName, packageFileName);
        }

        IActionHandlerCommand GetRawShellCommand(IActionHandlerContext context, string fullPathOnRemoteMachine,
            string fileName)
        {
            var transferPathVariable = context.Variables.Get(SpecialVariables.Action.Package.TransferPath);
            var rawPsDeploymentScript = new StringBuilder(LoadScript(GetType(), "TransferPackage.ps1"))
                .Replace("{{TransferDirectory}}", transferPathVariable)
                .Replace("{{OriginalFilePath}}", fullPathOnRemoteMachine)
                .Replace("{{FileName}}", fileName);
            // The Bash script receives the same three placeholder values as the PowerShell one, so
            // both use the same directory, source path and name. It is then passed through
            // ToUnixString.
            var rawBashDeploymentScript = new StringBuilder(LoadScript(GetType(), "transfer-package.sh"))
                .Replace("{{TransferDirectory}}", transferPathVariable)
                .Replace("{{OriginalFilePath}}", fullPathOnRemoteMachine)
                .Replace("{{FileName}}", fileName).ToString().ToUnixString();
            // Directory and file name are joined with '/' unless the directory already ends in a
            // slash or backslash. For example, "C:\Drop\" with "App.zip" gives "C:\Drop\App.zip",
            // while "/opt/drop" gives "/opt/drop/App.zip".
            var outputFilePath = transferPathVariable.EndsWith("/") || transferPathVariable.EndsWith("\\")
                ? $"{transferPathVariable}{fileName}"
                : $"{transferPathVariable}/{fileName}";

            // The three output variables are computed here on the server from the same inputs
            // given to the scripts, not read back from the scripts.
            return context.RawShellCommand().WithScript(ScriptSyntax.PowerShell, rawPsDeploymentScript.ToString())
                .WithScript(ScriptSyntax.Bash, rawBashDeploymentScript)
                .WithOutputVariable(new OutputVariable(SpecialVariables.Action.Package.Output.DirectoryPath,
                    transferPathVariable))
                .WithOutputVariable(new OutputVariable(SpecialVariables.Action.Package.Output.FileName, fileName))
                .WithOutputVariable(new OutputVariable(SpecialVariables.Action.Package.Output.FilePath, outputFilePath));
        }
    }
}
