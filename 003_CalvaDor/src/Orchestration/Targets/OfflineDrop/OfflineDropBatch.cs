/*
 * Holds the state of one offline-drop batch for a target and a task and works out where its files
 * go on disk. The endpoint supplies the destination type, drop folder, encryption password and
 * directories. ExecutionDirectory reads the tenant, environment, project and release or runbook
 * snapshot from variables, builds the project directory and appends the escaped identifier. The
 * project directory sits either under the home Work folder or under the file-system drop folder.
 * Failures are returned as Result errors, and callers check HasError instead of catching
 * exceptions. MutexName gives a per-path name for locking a file.
 */
using System;
using System.IO;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Shared.Util;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class OfflineDropBatch
    {
        public OfflineDropBatch(string targetId,
                                ExecutionsOfflineDropEndpoint endpoint,
                                string taskId,
                                string homeDirectory)
        {
            Endpoint = endpoint;
            TargetId = targetId;
            TaskId = taskId;
            HomeDirectory = homeDirectory;
        }

        public ExecutionsOfflineDropEndpoint Endpoint { get; }
        public string TargetId { get; }
        public string TaskId { get; }
        public string HomeDirectory { get; }

        /// <summary>
        /// These read through to the endpoint's destination each time they are accessed, and
        /// nothing is cached.
        /// </summary>
        public ExecutionsOfflineDropDestinationType OfflineDropDestinationType => Destination.OfflineDropDestinationType;
        public string? DropFolderPath => Destination.DropFolderPath;

        public SensitiveString? EncryptionPassword => Endpoint.SensitiveVariablesEncryptionPassword;

        public string? ApplicationsDirectory => Endpoint.ApplicationsDirectory;
        public string? OctopusWorkingDirectory => Endpoint.OctopusWorkingDirectory;

        private ExecutionsOfflineDropDestination Destination => Endpoint.ExecutionsOfflineDropDestination;

        public Result<string> ExecutionDirectory(IImmutableVariableDictionary variables)
        {
            var tenantName = variables.Get(SpecialVariables.Deployment.Tenant.Name);
            var environmentName = variables.Get(SpecialVariables.Environment.Name);
            var projectName = variables.Get(SpecialVariables.Project.Name);
            
            // Deployments use the release number and other executions use the runbook snapshot
            // name, the same rule as the artifact name in CollectArtifact.
            var versionSpecialVariable = variables.HasAVariableUniqueToDeployments() ? SpecialVariables.Release.Number : SpecialVariables.RunbookSnapshot.Name;

            var identifierSpecialVariable = variables.Get(versionSpecialVariable);
            // Only the version identifier is required. The tenant, environment and project may be
            // null and are then left out of the path.
            if (identifierSpecialVariable is null)
            {
                return Result<string>.CreateError(KnownExecutionError.CreateGeneralError("Unique identifier expected") );
            }
            
            return ExecutionDirectory(tenantName, environmentName, projectName, identifierSpecialVariable);
        }

        public Result<string> ExecutionDirectory(string? tenantName, string? environmentName, string? projectName, string snapshotIdentifier)
        {
            var projectExecutionsDirectory = ProjectExecutionsDirectory(tenantName, environmentName, projectName);

            // Passes the error Result straight back, so a missing home directory or drop folder
            // reaches the caller unchanged.
            if (projectExecutionsDirectory.HasError)
            {
                return projectExecutionsDirectory;
            }

            // The escaped identifier is capped at 255 characters and becomes the last path
            // segment, for example base/Prod/Web/1.2.3.
            var result = Path.Combine(projectExecutionsDirectory.Value, FileNameEscaper.Escape(snapshotIdentifier).Limit(255));
            return Result<string>.CreateSuccess(result);
        }

        public Result<string> ProjectExecutionsDirectory(IImmutableVariableDictionary variables)
        {
            var tenantName = variables.Get(SpecialVariables.Deployment.Tenant.Name);
            var environmentName = variables.Get(SpecialVariables.Environment.Name);
            var projectName = variables.Get(SpecialVariables.Project.Name);
            return ProjectExecutionsDirectory(tenantName, environmentName, projectName);
        }

        /// <summary>
        /// We always want to create a subdirectory in the base directory by tenant/environment/project names.
        /// </summary>
        private Result<string> ProjectExecutionsDirectory(string? tenantName, string? environmentName, string? projectName)
        {
            return Result<string>.Create(() =>
            {
                // Any destination other than FileSystem stages under
                // HomeDirectory/Work/{TargetId}-{TaskId}, made absolute; target T1 with task 42
                // gives .../Work/T1-42. FileSystem destinations use the drop folder path as given.
                var baseDirectory = OfflineDropDestinationType != ExecutionsOfflineDropDestinationType.FileSystem
                    ? Path.GetFullPath(Path.Combine(HomeDirectory ?? throw new InvalidExecutionStateException("Home directory expected"), "Work", TargetId + "-" + TaskId))
                    : Destination.DropFolderPath ?? throw new InvalidExecutionStateException("Drop folder path should exist if destination is file system.");

                // Segments are nested as tenant, then environment, then project. With no tenant,
                // environment Prod and project Web, the result is base/Prod/Web.
                return AppendNameIfProvided(AppendNameIfProvided(AppendNameIfProvided(baseDirectory, tenantName), environmentName), projectName);
            });
        }

        private static string AppendNameIfProvided(string root, string? name)
        {
            // A null, empty or whitespace name adds no segment, so missing values shorten the path
            // instead of creating blank folder names.
            return string.IsNullOrWhiteSpace(name) ? root : Path.Combine(root,
                FileNameEscaper.Escape(name).Limit(255));
        }

        public string MutexName(string filePath)
        {
            // Combines the class name with a hash of the path, so the same file path always gives
            // the same mutex name, and two paths share a name only if their hashes collide.
            return GetType().Name + "_" + HashCalculator.Hash(filePath);
        }
    }
}
