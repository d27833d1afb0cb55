/*
 * Runs a space-partial export as a server task. After checking the password and the project list,
 * it puts the server into maintenance mode and has the migrator write the chosen projects into a
 * folder in a script workspace. It then zips that folder, optionally encrypts the zip with a key
 * taken from the password, and publishes the package either to a remote feed or to the built-in
 * feed. Maintenance mode is restored in one finally block and the workspace is deleted in another,
 * so both happen on failure or cancellation too. The result is reported through the optional
 * success or failure callback URIs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Nevermore;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Migrations.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Scripting;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources.Migrations;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Packages.Extraction;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using Octopus.Worker.Spaces.Migration;

namespace CalvaDor.Orchestration.Migrations
{
    [TaskController("MigrationSpacePartialExport", typeof(MigrationSpacePartialExportTaskArguments))]
    public class MigrationSpacePartialExportTaskController : ITaskController
    {
        private readonly ILog log = Log.Octopus();
        private readonly MigrationSpacePartialExportTaskArguments arguments;
        private readonly IScriptWorkspaceFactory workspaceFactory;
        private readonly IMigratorCommandFactory migratorCommandFactory;
        private readonly ILocalScriptRunner scriptRunner;
        private readonly IBuiltInPackageRepository builtInPackageRepository;
        private readonly IPackageExtractor packageExtractor;
        private readonly IOctopusFileSystem fileSystem;
        private readonly ITaskContext taskContext;
        private readonly IRelationalStore store;
        private readonly IEventStore eventStore;

        public MigrationSpacePartialExportTaskController(
            MigrationSpacePartialExportTaskArguments arguments,
            IScriptWorkspaceFactory workspaceFactory,
            IMigratorCommandFactory migratorCommandFactory,
            ILocalScriptRunner scriptRunner,
            IBuiltInPackageRepository builtInPackageRepository,
            IPackageExtractor packageExtractor,
            IOctopusFileSystem fileSystem,
            ITaskContext taskContext,
            IRelationalStore store,
            IEventStore eventStore)
        {
            this.arguments = arguments;
            this.workspaceFactory = workspaceFactory;
            this.migratorCommandFactory = migratorCommandFactory;
            this.scriptRunner = scriptRunner;
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageExtractor = packageExtractor;
            this.fileSystem = fileSystem;
            this.taskContext = taskContext;
            this.store = store;
            this.eventStore = eventStore;
        }

        public void Execute()
        {
            SpacePartialExportResource resource = arguments.MigrationResource;
            // The password is required even when EncryptPackage is false, because it is always
            // passed to the migrator's export command.
            if (string.IsNullOrWhiteSpace(resource.Password))
            {
                throw new ArgumentException($"Missing expected '{nameof(resource.Password)}' argument.");
            }
            if (!resource.Projects.Any())
            {
                throw new ArgumentException($"Missing expected '{nameof(resource.Projects)}' argument.");
            }

            log.Info($"Running a space-partial-export migration for these projects: {string.Join(", ", resource.Projects)}.");
            // The prior maintenance state comes back in preExportMaintenanceMode. The finally
            // block uses it to switch maintenance off only if this call switched it on.
            MaintenanceModeHelper.EnterMaintenanceModeIfRequired(store, eventStore, out bool preExportMaintenanceMode);
            try
            {
                RunExportMigration();
            }
            finally
            {
                MaintenanceModeHelper.ExitMaintenanceModeIfRequired(store, eventStore, preExportMaintenanceMode);
            }
        }

        void RunExportMigration()
        {
            SpacePartialExportResource resource = arguments.MigrationResource;

            // The ticket is created from this task's id, and the workspace used for all
            // intermediate files is obtained from it.
            ScriptTicket scriptTicket = ScriptTicket.Create(taskContext.TaskId);
            IScriptWorkspace workspace = CreateWorkspace(scriptTicket);

            try
            {
                // Determine the path to the saved resource
                log.Verbose("Running export command.");
                // The migrator writes its output into this folder beneath the workspace, and
                // everything in it is zipped below.
                string exportDir = $"{workspace.WorkingDirectory}\\export";
                StartScriptCommand command = migratorCommandFactory.SpacePartialExport(exportDir, resource.Password, resource.Projects, resource.IgnoreCertificates, resource.IgnoreMachines, resource.IgnoreDeployments, resource.IgnoreTenants, resource.IncludeTaskLogs);
                ExecuteCommand(command).EnsureSuccessful();

                // Cancellation is checked between the long steps (export, zip, encrypt, publish),
                // so a cancelled task stops before starting the next one.
                taskContext.EnsureNotCanceled();

                log.Verbose("Zipping the export folder.");
                string packageId = resource.PackageId ?? "Octopus.Space.Migration";
                // With no PackageId or PackageVersion supplied, the file becomes, for example,
                // Octopus.Space.Migration.1.0.0-<eight random characters>.zip. The random
                // prerelease tag gives each export its own version.
                string packageVersion = resource.PackageVersion ?? $"1.0.0-{RandomStringGenerator.Generate(8)}";
                string zip = workspace.ResolvePath($"{packageId}.{packageVersion}.zip");
                using (var zipFileStream = File.OpenWrite(zip))
                using (var archive = ZipArchive.Create())
                {
                    // Every file in every subfolder of the export folder is added. The archive is
                    // written to the file by SaveTo inside the using blocks, so both are closed
                    // before the zip is read again.
                    archive.AddAllFromDirectory(exportDir, "*.*", SearchOption.AllDirectories);
                    archive.SaveTo(zipFileStream);
                }

                if (resource.EncryptPackage)
                {
                    taskContext.EnsureNotCanceled();

                    log.Verbose("Encrypting the zip file.");
                    // The label sits between the version and the extension, giving for example
                    // Octopus.Space.Migration.1.0.0-abcdefgh+encrypted.zip. The plain zip remains,
                    // but zip is repointed to the encrypted file, so only that file is published.
                    string encryptedZip = workspace.ResolvePath($"{packageId}.{packageVersion}{MigrationHelper.EncryptedPackageMetaLabel}.zip");
                    // The encryption key comes from the same password given to the export command.
                    var encryptionKey = AesEncryption.GetEncryptionKey(resource.Password);
                    using (var sourceStream = File.OpenRead(zip))
                    using (var destinationStream = new FileStream(encryptedZip, FileMode.Create, FileAccess.Write))
                    using (var encryptingStream = MasterKeyEncryption.WriteCiphertextTo(encryptionKey, destinationStream))
                    {
                        sourceStream.CopyTo(encryptingStream);
                    }
                    zip = encryptedZip;
                }

                log.Verbose($"Created package {zip}");

                taskContext.EnsureNotCanceled();

                // A destination feed that is null, blank or not an absolute URI falls through to
                // the built-in feed.
                if (MigrationHelper.IsValidUri(resource.DestinationPackageFeed))
                {
                    log.Info($"Pushing the {(resource.EncryptPackage ? "encrypted " : string.Empty)}package to the destination feed {resource.DestinationPackageFeed}.");
                    string destinationPackageFeed = resource.DestinationPackageFeed;
                    string destinationApiKey = resource.DestinationApiKey;
                    // The destination API key authenticates against the remote server. The package
                    // id and version are then replaced with what that server reports, so the
                    // success callback carries its values.
                    var repo = new Client.OctopusRepository(new Client.CalvaDorEndpoint(destinationPackageFeed, destinationApiKey));
                    using (Stream archive = fileSystem.OpenFile(zip, FileAccess.Read, FileShare.Read))
                    {
                        var destinationPackage = repo.BuiltInPackageRepository.PushPackage(Path.GetFileName(zip), archive, true);
                        packageId = destinationPackage.PackageId;
                        packageVersion = destinationPackage.Version;
                    }
                }
                else
                {
                    log.Info($"Adding the {(resource.EncryptPackage ? "encrypted " : string.Empty)}package to the built-in package feed.");
                    // The package id and version for the built-in feed are read from the zip file
                    // by the extractor, and they overwrite packageId and packageVersion after
                    // adding.
                    var package = packageExtractor.GetIndexPackageData(zip);
                    package.Description = $"A{(resource.EncryptPackage ? "n encrypted " : string.Empty)}package (created using space-partial-export) for projects: {string.Join(", ", resource.Projects)}.";
                    var existing = builtInPackageRepository.GetIndexedPackage(package.PackageId, package.Version);
                    // When other options in the Migration like Ignore Tenancies are set are run again with different option the package still needs to be replaced.
                    // So remove it before we add it again.
                    if (existing != null)
                    {
                        builtInPackageRepository.RemovePackage(existing);
                    }
                    builtInPackageRepository.AddPackage(package, zip);
                    packageId = package.PackageId;
                    packageVersion = package.Version.ToString();
                }

                log.Info($"Successfully packaged '{packageId}.{packageVersion}'.");
                // Only now is the success callback made. If it throws, the catch below handles
                // that like any other failure: it sends the failure callback and the task fails.
                MigrationHelper.MakeRequestCallbackIfAvailable(resource.SuccessCallbackUri, packageId, packageVersion);
            }
            catch (Exception e)
            {
                // Failures are logged and reported through the failure callback, then rethrown,
                // so the task itself fails.
                log.Error(e, "Failed to perform the space-partial-export migration.");
                // The failure callback is sent without packageId or packageVersion query
                // parameters.
                MigrationHelper.MakeRequestCallbackIfAvailable(resource.FailureCallbackUri);
                throw;
            }
            finally
            {
                // Clean up the temporary directory
                workspace.Delete();
            }
        }

        ScriptResult ExecuteCommand(StartScriptCommand command)
        {
            return scriptRunner.Run(command);
        }

        /// <summary>
        /// Virtual so a subclass can supply the workspace instead of the factory.
        /// </summary>
        protected virtual IScriptWorkspace CreateWorkspace(ScriptTicket scriptTicket)
        {
            return workspaceFactory.GetWorkspace(scriptTicket);
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;
    }
}
