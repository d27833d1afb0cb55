/*
 * Deploys a package step on the local file system. Execute checks that the step targets the
 * current environment, extracts the stored package into a fresh temporary directory chosen by
 * DecideWhereToExtractPackage, gathers the step's variables and runs the convention processor over
 * the extracted files. The temporary directory is purged and deleted in a finally block, whether
 * extraction and conventions succeed or throw.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Shared.Conventions;
using Octopus.Core.Packages;
using Octopus.Shared.Util;
using Octopus.Shared.Configuration;

namespace CalvaDor.Tasks.Deploy
{
    public class ServerSideDeploymentActivity : Activity<ServerSideDeploymentActivity.Message>
    {
        private readonly IPackageExtractor packageExtractor;
        private readonly IOctopusConfiguration octopusConfiguration;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IConventionProcessor conventionProcessor;

        public ServerSideDeploymentActivity(IPackageExtractor packageExtractor, IOctopusConfiguration octopusConfiguration, IOctopusFileSystem fileSystem, IConventionProcessor conventionProcessor)
        {
            this.packageExtractor = packageExtractor;
            this.octopusConfiguration = octopusConfiguration;
            this.fileSystem = fileSystem;
            this.conventionProcessor = conventionProcessor;
        }

        public class Message : ActivityMessage
        {
            public IDeploymentContext Context { get; set; }
            public IPackageStep Step { get; set; }
            public StoredPackage Package { get; set; }
        }

        public override Task Execute(Message message)
        {
            return StartNew(() =>
            {
                var context = message.Context;
                var step = message.Step;
                var package = message.Package;

                // Only steps that implement ITargetEnvironments can be restricted. Other step
                // types, and steps with an empty Environments list, always run.
                var deploymentSpecificStep = step as ITargetEnvironments;
                if (deploymentSpecificStep != null && deploymentSpecificStep.Environments.Count > 0 && !deploymentSpecificStep.Environments.Contains(context.Deployment.EnvironmentId))
                {
                    Log.Info("This step does not apply to the current environment. It will not be executed.");
                    return;
                }

                // Called before the try, so the finally block below only cleans up a directory
                // that was fully prepared.
                string destinationDirectory = DecideWhereToExtractPackage(context, package);
                try
                {
                    // Cancellation is checked before and after extraction, the longest step. If a
                    // check throws, the finally block still removes the directory.
                    EnsureNotCanceled();

                    Log.DebugFormat("Extracting package to temporary directory: {0}", destinationDirectory);
                    packageExtractor.Install(package.FullPath, destinationDirectory);
                    EnsureNotCanceled();
                    Log.DebugFormat("Package extracted successfully");

                    // The step is cast with as, so an IPackageStep that is not a Step leaves the
                    // criteria's Step null.
                    var   gatheredVariables       = context.GatherVariables(new VariableCriteria { Step = step as Step });
                    // Every convention shares this one context: the extracted path, the gathered
                    // variables, the log, the runtime cancellation token and the Azure
                    // certificate.
                    var conventionContext = new ConventionContext(package.Metadata, destinationDirectory, gatheredVariables, Log, Runtime.CancellationToken, context.AzureCertificate);

                    conventionProcessor.RunConventions(
                        conventionContext
                        );
                }
                finally
                {
                    Log.Debug("Deleting temporary directory " + destinationDirectory);
                    // The directory is emptied first and then removed. Both calls pass
                    // TryThreeTimesIgnoreFailure, so cleanup is retried and its errors do not take
                    // the place of the outcome of the try block.
                    fileSystem.PurgeDirectory(destinationDirectory, DeletionOptions.TryThreeTimesIgnoreFailure);
                    fileSystem.DeleteDirectory(destinationDirectory, DeletionOptions.TryThreeTimesIgnoreFailure);
                }
            });
        }

        private string DecideWhereToExtractPackage(IDeploymentContext context, StoredPackage package)
        {
            // For a deployment whose Id is D1, the root is <EmbeddedDatabaseStoragePath>\tmp\D1.
            var root = Path.Combine(octopusConfiguration.EmbeddedDatabaseStoragePath, "tmp",
                context.Deployment.Id);
            // UniquifyString receives the DirectoryExists check, the "-{0}" suffix format and 1 as
            // the first number. If the root already exists from an earlier run of the same
            // deployment, a suffixed name is used, so that run's files are not reused.
            var destinationDirectory = Uniquifier.UniquifyString(root, path => fileSystem.DirectoryExists(path), "-{0}", 1);

            fileSystem.EnsureDirectoryExists(destinationDirectory);
            fileSystem.EnsureDiskHasEnoughFreeSpace(destinationDirectory);

            // This call passes the package size, so the required free space accounts for the
            // package about to be extracted.
            fileSystem.EnsureDiskHasEnoughFreeSpace(destinationDirectory, package.Size);
            return destinationDirectory;
        }
    }
}
