/*
 * Upgrade step that moves the built-in package feed's contents from the configured packages
 * directory into its Spaces-1/feeds-builtin subdirectory. Execute gets the absolute source from
 * the feed configurator and picks a sibling PackagesTemp folder when the source has a parent. It
 * then either moves the whole tree through that temp folder, or moves top-level subdirectories and
 * files one by one. The whole-tree path falls back to the item-by-item path when a directory move
 * fails, and the item-by-item path empties the temp folder before the source. Each failure is
 * logged with manual-recovery hints and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// A database migration / upgrade script that moves the package repository directory to the new Default space built in feed location
    /// </summary>
    public class Script0180BuiltInFeedMigration : DbCommandExecutorUpgradeScript
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly IHomeConfiguration homeConfiguration;
        private IBuiltInFeedConfigurator? builtInFeedConfigurator;

        public Script0180BuiltInFeedMigration(
            IOctopusFileSystem fileSystem,
            IHomeConfiguration homeConfiguration)
        {
            this.fileSystem = fileSystem;
            this.homeConfiguration = homeConfiguration;
        }

        /// <summary>
        /// While nothing has been assigned, each read of the getter creates a fresh
        /// BuiltInFeedConfigurator; assigning a value replaces that default for every later read.
        /// </summary>
        public IBuiltInFeedConfigurator BuiltInFeedConfigurator
        {
            private get { return builtInFeedConfigurator ?? new BuiltInFeedConfigurator(); }
            set { builtInFeedConfigurator = value; }
        }

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog logger)
        {
            logger.LogInformation("Moving the existing built in packages feed into the Default space");

            // This call may also write the configuration row, either a default or a home-relative
            // path, before it returns the absolute packages path.
            var oldFolderLocation = BuiltInFeedConfigurator.EnsurePackagesFolderIsConfigured(commandExecutor, homeConfiguration);
            var maybeTempPackagesDirectory = MaybeGetTempPackagesDirectory(oldFolderLocation, logger);
            // The destination lies inside the source: e.g. /octopus/Packages gives
            // /octopus/Packages/Spaces-1/feeds-builtin. The whole-tree strategy therefore goes
            // through a sibling temp folder rather than moving directly.
            var newFolderLocation = Path.Combine(oldFolderLocation, "Spaces-1", "feeds-builtin");

            var additionalInformation = $"You can still move packages manually from {oldFolderLocation} into the new location for the built in feed: {newFolderLocation}, and then use the re-index feature as required.";
            // The temp folder is named in the hint because an interrupted earlier attempt can
            // leave packages there.
            if (maybeTempPackagesDirectory is not null) additionalInformation += " There may also be packages in " + maybeTempPackagesDirectory;

            try
            {
                EnsureNewPackageFeedLocationExists(newFolderLocation, logger);
                // The whole-tree move is attempted only if the destination is absent at this
                // check; a destination that is present gets its contents merged item by item.
                if (!fileSystem.DirectoryExists(newFolderLocation))
                {
                    // move the whole Packages directory to the new location
                    if (maybeTempPackagesDirectory is not null) MovePackageRootOrSubdirectoriesAndFiles(oldFolderLocation, maybeTempPackagesDirectory, newFolderLocation);
                    else MoveSubdirectoriesAndFiles(oldFolderLocation, maybeTempPackagesDirectory, newFolderLocation, logger);
                }
                else
                {
                    // coping everything into the new folder from these two source folders, this accounts for the situation where
                    // this upgrade script has already been run but has failed.
                    logger.LogInformation("The destination " + newFolderLocation + " already exists, probably because this migration has been attempted before. Attempting to move the individual files and sub directories instead. This might take a bit longer.");
                    MoveSubdirectoriesAndFiles(oldFolderLocation, maybeTempPackagesDirectory, newFolderLocation, logger);
                }
            }
            catch (NotSupportedException e)
            {
                // Every handler logs a warning carrying the manual-recovery hint and then
                // rethrows, so the upgrade still fails.
                logger.LogWarning($"Moving the built in package feed failed. We attempted to move a file, that is not supported on this platform. {e.Message}. {additionalInformation}");
                throw;
            }
            catch (PathTooLongException e)
            {
                // PathTooLongException derives from IOException, so this handler must stay above
                // the filtered one to keep its own message.
                logger.LogWarning($"Moving the built in package feed failed. Attempted to move files into a location with a very long path {newFolderLocation}. {e.Message}. {additionalInformation}");
                throw;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException or ArgumentException or UnableToMoveDirectoryException)
            {
                logger.LogWarning($"Moving the built in package feed failed. Unable to access a directory while moving: {e.Message}. {additionalInformation}");
                throw;
            }
            catch (Exception e)
            {
                // Anything not matched above lands here and is still rethrown after logging.
                logger.LogWarning($"Moving the built in package feed failed. Something unexpected occurred while attempting to move {oldFolderLocation} to {newFolderLocation}. {e.Message}. {additionalInformation}");
                throw;
            }

            // Captures Execute's logger. A failed directory move, wrapped as
            // UnableToMoveDirectoryException by MovePackageRoot, switches to the item-by-item
            // strategy with the same three paths, which also collects anything already moved into
            // temp.
            void MovePackageRootOrSubdirectoriesAndFiles(string sourceDir, string tempDir, string destDir)
            {
                try
                {
                    MovePackageRoot(sourceDir, tempDir, destDir, logger);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException or UnableToMoveDirectoryException)
                {
                    logger.LogInformation("Unable to move a directory: " + ex.Message + " Attempting to move the individual files and sub directories instead. This might take a bit longer.");
                    MoveSubdirectoriesAndFiles(sourceDir, tempDir, destDir, logger);
                }
            }
        }

        /// <summary>
        /// Returns a PackagesTemp path beside the source, e.g. /octopus/Packages gives
        /// /octopus/PackagesTemp; the folder is not created here. It returns null when the source
        /// has no parent, which rules out the whole-tree strategy.
        /// </summary>
        string? MaybeGetTempPackagesDirectory(string sourceDirectory, IUpgradeLog logger)
        {
            logger.LogInformation("Finding a suitable location for temporary package storage, trying for " + sourceDirectory + "/../PackagesTemp");
            var maybeParentDirectory = Directory.GetParent(sourceDirectory);
            if (maybeParentDirectory is null)
            {
                logger.LogInformation("Couldn't find a suitable temporary location for packages. Attempting to move the individual files and sub directories instead. This might take a bit longer.");
                return null;
            }

            var parentDirectory = maybeParentDirectory.FullName;
            logger.LogInformation("Found parent directory " + parentDirectory);

            return Path.Combine(parentDirectory, "PackagesTemp");
        }

        void EnsureNewPackageFeedLocationExists(string destinationDirectory, IUpgradeLog logger)
        {
            logger.LogInformation("Ensuring Package Feed Location Exists " + destinationDirectory);
            fileSystem.EnsureDirectoryExists(destinationDirectory);
        }

        /// <summary>
        /// Empties the temp folder first and then the source into the destination. A missing temp
        /// folder is skipped without a message. A missing source logs and returns without the
        /// success message, even if temp content was moved.
        /// </summary>
        void MoveSubdirectoriesAndFiles(string sourceDirectory, string? tempPackagesDirectory, string destinationDirectory, IUpgradeLog logger)
        {
            if (tempPackagesDirectory is not null && fileSystem.DirectoryExists(tempPackagesDirectory))
            {
                logger.LogInformation("Moving subdirectories and files from " + tempPackagesDirectory + " to " + destinationDirectory);
                MovePackagesAndFiles(tempPackagesDirectory, destinationDirectory, logger);
            }

            if (fileSystem.DirectoryExists(sourceDirectory))
            {
                logger.LogInformation("Moving subdirectories and files from " + sourceDirectory + " to " + destinationDirectory);
                MovePackagesAndFiles(sourceDirectory, destinationDirectory, logger);
            }
            else
            {
                logger.LogInformation("The source " + sourceDirectory + " is not accessible.");
                return;
            }

            logger.LogInformation("Success! Finished copying packages to the new built in feed location.");
        }

        void MovePackagesAndFiles(string sourceDirectory, string destinationDirectory, IUpgradeLog logger)
        {
            var destinationDirectoryParent = Directory.GetParent(destinationDirectory)!; // We ensured it exists with fileSystem.EnsureDirectoryExists
            var destinationDirectoryFullName = destinationDirectoryParent.FullName;

            // Move any subdirectories - except for those that could have been created by Octopus to hold our stuff and are a match or superset of our destination
            var subdirectories = fileSystem.EnumerateDirectories(Path.GetFullPath(sourceDirectory))
                .Where(d => !d.StartsWith(destinationDirectoryFullName, StringComparison.OrdinalIgnoreCase))
                .Where(d => !new DirectoryInfo(d).Attributes.HasFlag(FileAttributes.Hidden));

            // Full paths are compared against the destination's parent, so the Spaces-1 folder
            // holding the destination is never moved into itself. With destination
            // /octopus/Packages/Spaces-1/feeds-builtin, any path starting with
            // /octopus/Packages/Spaces-1 is skipped, and hidden subdirectories stay in place.
            foreach (var subdirectory in subdirectories)
            {
                if (string.IsNullOrWhiteSpace(subdirectory)) continue;

                // Each subdirectory moves as one unit and keeps its name, e.g. .../Packages/pkg
                // goes to .../feeds-builtin/pkg.
                var destinationSubdirectory = Path.Combine(destinationDirectory, Path.GetFileName(subdirectory));
                logger.LogInformation("Moving subdirectory " + subdirectory + " to " + destinationSubdirectory);
                fileSystem.MoveDirectory(subdirectory, destinationSubdirectory);
            }

            // Move any files in the root
            var files = fileSystem.EnumerateFiles(sourceDirectory);
            // Only files in the source root are moved here; files inside subdirectories already
            // travelled with their directory.
            foreach (var file in files)
            {
                var destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(file));
                fileSystem.MoveFile(file, destinationFile);
            }
        }

        /// <summary>
        /// Uses two directory moves: the whole source to temp, then temp to the destination. A
        /// missing source is skipped, so a temp folder left by an earlier attempt is still carried
        /// on. Either failure is rethrown wrapped, so the caller's type filter falls back to
        /// item-by-item moving.
        /// </summary>
        void MovePackageRoot(string sourceDirectory, string tempPackagesDirectory, string destinationDirectory, IUpgradeLog logger)
        {
            // try to move the whole tree in one hit
            logger.LogInformation($"Attempting to move the existing package directory {sourceDirectory} to {destinationDirectory}");
            if (fileSystem.DirectoryExists(sourceDirectory))
            {
                logger.LogInformation("Checking if a move to a temp location works. Source: " + sourceDirectory + " temp: " + tempPackagesDirectory);

                try
                {
                    fileSystem.MoveDirectory(sourceDirectory, tempPackagesDirectory);
                }
                catch (Exception e)
                {
                    // This exception must be caught here with this type in order for source to fallback to the subdirs and files strategy
                    throw new UnableToMoveDirectoryException(sourceDirectory, tempPackagesDirectory, e);
                }
            }
            else
            {
                logger.LogInformation("Cannot move " + sourceDirectory + " because it doesn't exist - or is inaccessible. Skipping.");
            }

            // If the first move threw, this step is never reached, and the fallback finds the
            // source where it was.
            if (fileSystem.DirectoryExists(tempPackagesDirectory))
            {
                logger.LogInformation("Moving all files from temp " + tempPackagesDirectory + " to destination " + destinationDirectory);

                try
                {
                    fileSystem.MoveDirectory(tempPackagesDirectory, destinationDirectory);
                }
                catch (Exception e)
                {
                    // This exception must be caught here with this type in order for source to fallback to the subdirs and files strategy
                    throw new UnableToMoveDirectoryException(tempPackagesDirectory, destinationDirectory, e);
                }

                logger.LogInformation("Success! Finished moving packages to the new built in feed location.");
            }
            else
            {
                logger.LogInformation("Cannot move " + tempPackagesDirectory + " because it doesn't exist - or is inaccessible. Skipping.");
            }
        }
    }
}
