/*
 * Copies a staged package to one target, either through a Calamari-backed transfer or as a raw
 * copy when the UseRawScript flag is set. Execute skips endpoints with no communication style and
 * records the package's friendly original file name in the manifest. It then calls
 * TransferPackage, stores the output variables, plans retention only on the Calamari path and
 * checks success last. On the raw path, TransferPackage fills in the directory, file name and file
 * path outputs itself.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public class PackageTransferActionHandler : ITargetActionHandler
    {
        readonly ILog log = Log.Octopus();
        readonly ITargetFactory targetFactory;

        public PackageTransferActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            if (deploymentTarget.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {deploymentTarget.Name} will not be deployed to because it is a {deploymentTarget.Endpoint.GetType().Name}.");
                return;
            }

            var stagedPackage = command.GetStagedPackage(deploymentTarget);
            var targetManifest = command.GetTargetManifest(deploymentTarget);

            log.Info($"Transferring package '{stagedPackage.FullPathOnRemoteMachine}' on machine '{deploymentTarget.Endpoint}'");

            // Before we transfer we need to know the original filename of the package to do things like
            // invoke Calamari with the flags that assume normalized target filenames === original 
            // package filename
            var filename = PackageName.FromFile(System.IO.Path.GetFileName(stagedPackage.FullPathOnRemoteMachine));
            // The staged file name is parsed with PackageName.FromFile and turned back into a
            // friendly name. It is added to the manifest before the transfer because the raw
            // branch of TransferPackage reads it back as the output file name.
            var originalFileName = PackageName.ToFriendlyName(filename);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Package.OriginalFileName, originalFileName);

            // The package is transferred from its staged location unchanged; newPath is just that
            // path.
            var newPath = stagedPackage.FullPathOnRemoteMachine;

            // A set UseRawScript flag selects the raw transfer; otherwise Calamari is used.
            var useCalamari = !targetManifest.GetVariables().GetFlag(SpecialVariables.UseRawScript);
            var result = TransferPackage(deploymentTarget, newPath, useCalamari, targetManifest);

            command.StoreOutputVariables(result.OutputVariables, deploymentTarget);

            // Retention is planned only when Calamari performed the transfer; raw copies are left
            // out of it.
            if (useCalamari)
                command.PlanRetentionPolicy(deploymentTarget);

            result.EnsureSuccessful();
        }

        private ScriptResult TransferPackage(DeploymentTarget deploymentTarget, string currentPath, bool useCalamari, TargetManifest targetManifest)
        {
            var target = targetFactory.CreateTarget(deploymentTarget);
            var result = target.TransferPackage(currentPath, useCalamari, targetManifest);
            if (!useCalamari)
            {
                // Raw transfer doesn't give us anything :/
                var variables = targetManifest.GetVariables();
                var transferDir = variables.Get(SpecialVariables.Action.Package.TransferPath);
                var fileName = variables.Get(SpecialVariables.Action.Package.OriginalFileName);
                // Joins directory and file name with a forward slash unless the directory already
                // ends in either slash: /opt/drop plus app.zip gives /opt/drop/app.zip, while
                // C:\drop\ plus app.zip gives C:\drop\app.zip.
                var transferPath = transferDir.EndsWith("/") || transferDir.EndsWith("\\") ? transferDir + fileName : transferDir + "/" + fileName;

                // Assigning by key adds or replaces these three outputs, so the stored outputs
                // describe where the raw copy landed even though the raw transfer itself reports
                // none.
                result.OutputVariables[SpecialVariables.Action.Package.Output.DirectoryPath] = new OutputVariable(SpecialVariables.Action.Package.Output.DirectoryPath, transferDir);
                result.OutputVariables[SpecialVariables.Action.Package.Output.FileName] = new OutputVariable(SpecialVariables.Action.Package.Output.FileName, fileName);
                result.OutputVariables[SpecialVariables.Action.Package.Output.FilePath] = new OutputVariable(SpecialVariables.Action.Package.Output.FilePath, transferPath);
            }
            return result;
        }
    }
}
