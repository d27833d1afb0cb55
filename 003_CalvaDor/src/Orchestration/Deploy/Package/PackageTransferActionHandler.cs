/*
 * Transfers a staged package to one machine through a worker and then publishes where it landed.
 * The UseRawScript flag in the target manifest decides the mode: when it is set, useCalamari is
 * false and TransferPackage builds the DirectoryPath, FileName and FilePath output variables
 * itself from the manifest. Output variables are stored before the result is checked. Retention is
 * planned only in the useCalamari mode.
 */
using System;
using Octopus.Core.Resources;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.Deploy.Package
{
    public class PackageTransferActionHandler : IWorkerActionHandler
    {
        readonly IWorkerFactory workerFactory;
        readonly ILog log = global::Octopus.Shared.Diagnostics.Log.Octopus();

        public PackageTransferActionHandler(IWorkerFactory workerFactory)
        {
            this.workerFactory = workerFactory;
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            if (machine.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {machine.Name} will not be deployed to because it is a {machine.Endpoint.GetType().Name}.");
                return;
            }

            var stagedPackage = command.GetStagedPackage(machine);
            var targetManifest = command.GetTargetManifest(machine);

            log.Info($"Transferring package '{stagedPackage.FullPathOnRemoteMachine}' on machine '{machine.Endpoint}'");

            // OriginalFileName is added before the transfer because the raw branch of
            // TransferPackage reads it back from the manifest's variables to name the output file.
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Package.OriginalFileName, stagedPackage.Package.GetFileName());
            var currentPath = stagedPackage.FullPathOnRemoteMachine;

            // A missing UseRawScript variable defaults to false, so useCalamari stays true unless
            // raw scripts are asked for.
            var useCalamari = !targetManifest.GetVariables().GetFlag(SpecialVariables.UseRawScript, false);
            var result = TransferPackage(machine, currentPath, useCalamari, targetManifest);
            
            command.StoreOutputVariables(result.OutputVariables, machine);
            if (useCalamari)
                command.PlanRetentionPolicy(machine);
            
            result.EnsureSuccessful();
        }

        ScriptResult TransferPackage(Machine machine, string currentPath, bool useCalamari, TargetManifest targetManifest)
        {
            var result = workerFactory.CreateWorker(machine).TransferPackage(currentPath, useCalamari, targetManifest);

            if (!useCalamari)
            {
                var variableDictionary = targetManifest.GetVariables();
                var directoryPath = variableDictionary.Get(SpecialVariables.Action.Package.TransferPath);
                var fileName = variableDictionary.Get(SpecialVariables.Action.Package.OriginalFileName);
                // A forward slash is added only when the directory has no trailing separator.
                // 'C:\Drop\' with 'app.zip' gives 'C:\Drop\app.zip', and '/opt/drop' gives
                // '/opt/drop/app.zip'.
                var filePath = (directoryPath.EndsWith("/") || directoryPath.EndsWith("\\")) ? directoryPath + fileName : directoryPath + "/" + fileName;
                result.OutputVariables[SpecialVariables.Action.Package.Output.DirectoryPath] = directoryPath;
                result.OutputVariables[SpecialVariables.Action.Package.Output.FileName] = fileName;
                result.OutputVariables[SpecialVariables.Action.Package.Output.FilePath] = filePath;
            }

            return result;
        }
    }
}
