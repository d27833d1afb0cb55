/*
 * Runs a space import as a background task. Execute checks the import arguments, enters
 * maintenance mode when required, and leaves it in a finally block once the import ends. The
 * import looks up the package in the built-in repository. For an encrypted package it decrypts the
 * stream with a key derived from the password. It unzips the package into a folder in a per-task
 * workspace and refuses any entry that would land outside that folder. It then runs the migrator's
 * space-import command through the local script runner. Optional callback URIs report success or
 * failure, and the workspace is deleted once the package is found.
 */
using System;
using System.Threading;
using Nevermore;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Readers.Zip;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Resources.Migrations;
using Octopus.Core.Resources.Versioning;
using CalvaDor.Orchestration.Migrations.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Core.Tasks;
using Octopus.Worker.Spaces.Migration;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Migrations
{
    /// <summary>
    /// Task payload; every setting the controller uses is read from MigrationResource.
    /// </summary>
    public class MigrationSpaceImportTaskArguments
    {
        public SpaceImportResource MigrationResource;
    }

    /// <summary>
    /// Binds the task name "MigrationSpaceImport" to this controller and to the argument type it
    /// receives.
    /// </summary>
    [TaskController("MigrationSpaceImport", typeof(MigrationSpaceImportTaskArguments))]
    public class MigrationSpaceImportTaskController : ITaskController
    {
        public ThreadPriority ExecutionPriority { get { return ThreadPriority.Normal; }}

        readonly MigrationSpaceImportTaskArguments arguments;
        readonly IScriptWorkspaceFactory workspaceFactory;
        readonly IMigratorCommandFactory migratorCommandFactory;
        readonly ILocalScriptRunner scriptRunner;
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly ITaskContext taskContext;
        readonly IRelationalStore store;
        readonly IEventStore eventStore;
        readonly ILogWithContext log = Log.Octopus();

        public MigrationSpaceImportTaskController(MigrationSpaceImportTaskArguments arguments, IScriptWorkspaceFactory workspaceFactory, IMigratorCommandFactory migratorCommandFactory, ILocalScriptRunner scriptRunner, IBuiltInPackageRepository builtInPackageRepository, ITaskContext taskContext, IRelationalStore store, IEventStore eventStore)
        {
            this.arguments = arguments;
            this.workspaceFactory = workspaceFactory;
            this.migratorCommandFactory = migratorCommandFactory;
            this.scriptRunner = scriptRunner;
            this.builtInPackageRepository = builtInPackageRepository;
            this.taskContext = taskContext;
            this.store = store;
            this.eventStore = eventStore;
        }

        public void Execute()
        {
            //argument details
            var importArguments = arguments.MigrationResource;
            // These checks run before maintenance mode is entered, so bad arguments fail without
            // changing maintenance state.
            if (string.IsNullOrWhiteSpace(importArguments.PackageId)) throw new ArgumentException($"Missing expected '{nameof(importArguments.PackageId)}' argument.");
            if (string.IsNullOrWhiteSpace(importArguments.PackageVersion)) throw new ArgumentException($"Missing expected '{nameof(importArguments.PackageVersion)}' argument.");
            SemanticVersion semanticVersion;
            // Used only for validation; RunImportMigration parses the version again after it may
            // have appended the encrypted label.
            if (!SemanticVersion.TryParse(importArguments.PackageVersion, out semanticVersion)) throw new ArgumentException($"Invalid '{nameof(importArguments.PackageVersion)}' version.");
            // The password is required even for unencrypted packages because it is also passed to
            // the import command.
            if (string.IsNullOrWhiteSpace(importArguments.Password)) throw new ArgumentException($"Missing expected '{nameof(importArguments.Password)}' argument.");

            //prep
            log.Info($"Running a space-import migration for the {importArguments.PackageId}.{importArguments.PackageVersion} package.");

            //maintenance-mode
            MaintenanceModeHelper.EnterMaintenanceModeIfRequired(store, eventStore, out var maintenanceModeUnguardedForSignin);

            // The finally ensures maintenance mode is exited even when the import throws, using
            // the flag captured when it was entered.
            try
            {
                //migration
                RunImportMigration();
            }
            finally
            {
                //unmaintenance-mode
                MaintenanceModeHelper.ExitMaintenanceModeIfRequired(store, eventStore, maintenanceModeUnguardedForSignin);
            }
        }

        void RunImportMigration()
        {
            var importArguments = arguments.MigrationResource;
            // Encrypted packages are looked up under the version with the label appended. This
            // changes the shared arguments object, so every later read of PackageVersion sees the
            // suffixed value.
            if(importArguments.IsEncryptedPackage) importArguments.PackageVersion = importArguments.PackageVersion + MigrationHelper.EncryptedPackageMetaLabel;

            //details
            var packageVersion = SemanticVersion.Parse(importArguments.PackageVersion);
            // A null result means the package is not indexed and is handled just below.
            var package = builtInPackageRepository.GetIndexedPackage(importArguments.PackageId, packageVersion);

            // A missing package is logged and the failure callback is called.
            if (package == null)
            {
                log.Error($"Failed to find the package '{importArguments.PackageId}.{importArguments.PackageVersion}'.");
                MigrationHelper.MakeRequestCallbackIfAvailable(importArguments.FailureCallbackUri);
                // Returns without throwing, so the task ends normally; Execute still exits
                // maintenance mode.
                return;
            }

            //prep
            var ticket = ScriptTicket.Create(taskContext.TaskId);
            // The workspace is tied to this task's ticket and is deleted in the finally below.
            var workspace = CreateWorkspace(ticket);
            try
            {
                //stash local files
                log.Verbose("Getting package.");
                // Extraction target inside the workspace; the same path is later handed to the
                // import command.
                var unzipTarget = workspace.ResolvePath("import");

                // The package stream is disposed before the import command runs.
                using (var fileStream = GetPackageStream(packageVersion))
                {
                    taskContext.EnsureNotCanceled();
                    log.Verbose("Unzipping the package.");
                    using (var zipReader = ZipReader.Open(fileStream))
                    {
                        // Entries are read one at a time, front to back, from the stream.
                        while (zipReader.MoveToNextEntry())
                        {
                            // Directory entries are skipped; ExtractFullPath recreates folders
                            // from each file's path.
                            if (!zipReader.Entry.IsDirectory)
                            {
                                // Rejects entries such as "../x" that would escape the target. The
                                // exception reaches the catch below, so the failure callback is
                                // called.
                                if (!IsEntryWithinDirectory(unzipTarget, zipReader.Entry.Key))
                                    throw new InvalidOperationException($"The package entry '{zipReader.Entry.Key}' resolves to a location outside of the extraction directory.");

                                // Overwrite means a later entry with the same key replaces the
                                // earlier file.
                                zipReader.WriteEntryToDirectory(unzipTarget,
                                    new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                            }
                        }
                    }
                }

                // A second cancellation check happens before the import command starts.
                taskContext.EnsureNotCanceled();
                log.Verbose("Running import command.");
                var importComand = migratorCommandFactory.SpaceImport(unzipTarget, importArguments.Password, importArguments.IsDryRun, importArguments.OverwriteExisting);
                var result = ExecuteCommand(importComand);
                // Throws when the command failed, which skips package removal and the success
                // callback and goes to the catch.
                result.EnsureSuccessful();

                if (importArguments.DeletePackageOnCompletion)
                {
                    log.Verbose("Removing the imported package.");
                    builtInPackageRepository.RemovePackage(package);
                }

                log.Info("Successfully imported the package.");
                MigrationHelper.MakeRequestCallbackIfAvailable(importArguments.SuccessCallbackUri);
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, triggers the failure callback. It is
                // then rethrown so the task is marked failed.
                log.Error(ex, "Failed to perform the import migration.");
                MigrationHelper.MakeRequestCallbackIfAvailable(importArguments.FailureCallbackUri);
                throw;
            }
            finally
            {
                // Runs on success and on failure.
                workspace.Delete();
            }
        }

        /// <summary>
        /// Example: directory "/w/import" becomes root "/w/import/". Entry "a/b.txt" resolves to
        /// "/w/import/a/b.txt" and passes, while "../x" resolves to "/w/x" and fails. The trailing
        /// separator stops "/w/import2/..." from passing the prefix test. The comparison ignores
        /// case.
        /// </summary>
        static bool IsEntryWithinDirectory(string directory, string entryKey)
        {
            var root = System.IO.Path.GetFullPath(directory);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += System.IO.Path.DirectorySeparatorChar;
            var destination = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, entryKey));
            return destination.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns plaintext zip bytes. For encrypted packages the raw stream is read through
        /// MasterKeyEncryption with an AES key derived from the task's password. The caller
        /// disposes the returned stream.
        /// </summary>
        System.IO.Stream GetPackageStream(SemanticVersion packageVersion)
        {
            var importArguments = arguments.MigrationResource;
            System.IO.Stream fileStream;
            if (importArguments.IsEncryptedPackage)
            {
                log.Verbose("Decrypting secure package.");
                var packageStream = builtInPackageRepository.GetPackageRaw(importArguments.PackageId, packageVersion);
                fileStream = MasterKeyEncryption.ReadAsPlaintext(AesEncryption.GetEncryptionKey(importArguments.Password), packageStream);
            }
            else
            {
                fileStream = builtInPackageRepository.GetPackageRaw(importArguments.PackageId, packageVersion);
            }
            return fileStream;
        }

        Octopus.Worker.Scripting.ScriptResult ExecuteCommand(StartScriptCommand command)
        {
            return scriptRunner.Run(command);
        }

        /// <summary>
        /// Virtual so a subclass can supply its own workspace.
        /// </summary>
        protected virtual IScriptWorkspace CreateWorkspace(ScriptTicket scriptTicket)
        {
            return workspaceFactory.GetWorkspace(scriptTicket);
        }
    }
}
