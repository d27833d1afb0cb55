/*
 * Converts a start-execution message's action DTO into the ExecutionAction process model by
 * copying scalar fields straight across and rebuilding each nested collection through the private
 * per-item mappers below. Map is the only public entry point. Package references, Git dependencies
 * and Helm values dependencies each go through their own private method, and custom properties are
 * handed to a separate mapper class. No state is shared between calls, so they need no particular
 * order.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionActionDtoToExecutionAction
    {
        public static ExecutionAction Map(ExecutionActionDto executionActionArguments)
        {
            // Arguments are positional, so their order must follow the ExecutionAction
            // constructor's parameter order; swapping two arguments of the same type, such as the
            // Is… flags, would still compile but assign the wrong values. Packages,
            // GitDependencies and ProjectHelmValuesDependencies must be non-null because Select
            // throws on a null source. An empty collection gives an empty list, and ToList means
            // the model holds finished lists rather than a lazy query over the DTO.
            return new ExecutionAction(
                executionActionArguments.Id,
                executionActionArguments.Name,
                executionActionArguments.ActionType,
                executionActionArguments.ActionNumber,
                executionActionArguments.WorkerPoolVariable,
                executionActionArguments.StepPackageVersion,
                executionActionArguments.GitSourcePackageReferenceId,
                executionActionArguments.ProcessTemplateConsumingActionName,
                executionActionArguments.IsDisabled,
                executionActionArguments.IsRequired,
                executionActionArguments.IsSkipped,
                executionActionArguments.AppliesToEnvironment,
                executionActionArguments.AppliesToChannel,
                executionActionArguments.AppliesToTenantTags,
                executionActionArguments.IsFromStepPackage,
                executionActionArguments.IsProjectRepositoryGitResourceAction,
                executionActionArguments.IsStepPackageProjectRepositoryGitResourceAction,
                executionActionArguments.IsPackageAction,
                executionActionArguments.IsDependencyAction,
                executionActionArguments.IsScriptAction,
                executionActionArguments.IsHelmValuesProjectRepositoryAction,
                executionActionArguments.MustDownloadPackageOnTarget,
                executionActionArguments.Container,
                executionActionArguments.Condition,
                executionActionArguments.TargetRoles,
                executionActionArguments.Properties,
                executionActionArguments.Packages
                    .Select(MapFromPackageReferenceArgumentsToExecutionPackageReference)
                    .ToList(),
                executionActionArguments.WorkerPoolIdOrName,
                executionActionArguments.GitDependencies
                    .Select(MapFromGitDependencyArgumentsToExecutionGitDependency)
                    .ToList(),
                executionActionArguments.ProjectHelmValuesDependencies
                    .Select(MapFromProjectHelmValuesDependencyArgumentsToExecutionProjectHelmValuesDependency)
                    .ToList(),
                MapFromExecutionActionCustomPropertiesDtoToExecutionActionCustomerProperties.MapCustomProperties(
                    executionActionArguments.CustomProperties));
        }

        /// <summary>
        /// Copies the six package reference fields one to one and runs once per entry of Packages,
        /// so a DTO with three packages yields three ExecutionPackageReference objects in the same
        /// order.
        /// </summary>
        private static ExecutionPackageReference MapFromPackageReferenceArgumentsToExecutionPackageReference(
            PackageReferenceDto packageReferenceArguments)
        {
            return new ExecutionPackageReference(
                packageReferenceArguments.IsPrimaryPackage,
                packageReferenceArguments.Name,
                packageReferenceArguments.PackageId,
                packageReferenceArguments.AcquisitionLocation,
                packageReferenceArguments.StepPackageInputsReferenceId,
                packageReferenceArguments.FeedIdOrName);
        }

        /// <summary>
        /// Builds one ExecutionGitDependency per GitDependencyDto, passing the credential and
        /// connection identifiers through unchanged.
        /// </summary>
        private static ExecutionGitDependency MapFromGitDependencyArgumentsToExecutionGitDependency(GitDependencyDto gitDependencyArguments)
        {
            return new ExecutionGitDependency(
                gitDependencyArguments.Name,
                gitDependencyArguments.RepositoryUri,
                gitDependencyArguments.FilePathFilters,
                gitDependencyArguments.StepPackageInputsReferenceId,
                gitDependencyArguments.GitCredentialId,
                gitDependencyArguments.GitHubConnectionId,
                gitDependencyArguments.GitCredentialType);
        }

        /// <summary>
        /// Keeps only the Git dependency name and the file path filters of each Helm values
        /// dependency entry.
        /// </summary>
        private static ExecutionProjectHelmValuesDependency MapFromProjectHelmValuesDependencyArgumentsToExecutionProjectHelmValuesDependency(
            ProjectHelmValuesDependencyDto projectHelmValuesDependencyArguments)
        {
            return new ExecutionProjectHelmValuesDependency(
                projectHelmValuesDependencyArguments.GitDependencyName,
                projectHelmValuesDependencyArguments.FilePathFilters);
        }
    }
}
