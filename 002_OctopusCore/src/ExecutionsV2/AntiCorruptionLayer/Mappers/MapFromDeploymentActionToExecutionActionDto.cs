/*
 * Builds the ExecutionActionDto for one deployment action. Its package references and git
 * dependencies are flattened into DTO lists, and the helm values sources held in the project
 * repository are collected. Applicability to the environment, channel and tenant tags is evaluated
 * here against the supplied variables, so the DTO carries boolean answers rather than the rules
 * behind them. The step mapper calls this once per action, passing that action's own git source
 * reference paths and custom properties.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.Steps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using Octopus.Core.Model.Tenants;
using Octopus.Variables;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentActionToExecutionActionDto
{
    /// <summary>
    /// gitSourceReferencePaths holds only this action's paths. They drive the git source package
    /// reference id and the step-package and dependency classification flags. The step mapper
    /// passes null customProperties when the action has no entry.
    /// </summary>
    public static ExecutionActionDto Map(DeploymentAction action, IReadOnlyCollection<string> gitSourceReferencePaths,
        IProcess process, BaseTagTesterFactory tagTesterFactory, ITenantTagTester tenantTagTester, string[] skipActions,
        DeploymentEnvironmentBase environment, ReadOnlyVariableCollection variables, ExecutionActionCustomPropertiesDto? customProperties,
        Channel? channel = null)
    {
        // ReSharper disable once SuggestVarOrType_SimpleTypes
        var packageReferenceDtos = action.Packages.Select(p => new PackageReferenceDto(p.IsPrimaryPackage,
            p.Name,
            p.PackageId,
            p.AcquisitionLocation,
            p.StepPackageInputsReferenceId,
            p.FeedIdOrName)).ToList();
        
        // Only the credential type is converted, through ExecutionGitCredentialTypeMapper. All
        // other git dependency fields are copied as they are.
        var gitDependencies = action.GitDependencies
            .Select(gd => new GitDependencyDto(
                gd.Name,
                gd.RepositoryUri,
                gd.FilePathFilters,
                gd.StepPackageInputsReferenceId,
                gd.GitCredentialId,
                gd.GitHubConnectionId,
                ExecutionGitCredentialTypeMapper.Map(gd.GitCredentialType)))
            .ToList();

        // This stays empty unless the action reads helm values from the project repository, so
        // other actions send an empty list, not null.
        var helmValuesProjectRepositoryDependencies = new List<ProjectHelmValuesDependencyDto>();

        if (action.IsHelmValuesProjectRepositoryAction()) {
            // Each git dependency named in the action's helm values sources gets one entry, paired
            // with the file path filters parsed for that same name from the same properties.
            var gitDependencyNames = HelmTemplateValuesSourceParser.GetProjectRepositoryGitDependencyNames(action.Properties);
            helmValuesProjectRepositoryDependencies.AddRange(
                gitDependencyNames.Select(
                    gitDependencyName => new ProjectHelmValuesDependencyDto(
                        gitDependencyName,
                        HelmTemplateValuesSourceParser.GetFilePathFiltersForGitDependency(
                            action.Properties,
                            gitDependencyName))));
        }

        // Arguments are positional and must follow the ExecutionActionDto constructor order. Many
        // neighbouring arguments are bools, so a swap would still compile but would flip their
        // meanings. When no channel is given, the channel check counts as passed (true), so
        // callers that do not care about channels never filter actions out.
        return new ExecutionActionDto(
            action.Id,
            action.Name,
            action.ActionType,
            process.GetResolvedActionNumber(action),
            action.WorkerPoolVariable,
            action.StepPackageVersion,
            action.GetGitSourcePackageReferenceId(gitSourceReferencePaths),
            action.GetProcessTemplateConsumingActionName(),
            action.IsDisabled,
            action.IsRequired,
            action.IsSkipped(skipActions),
            action.AppliesToEnvironment(environment, variables, tagTesterFactory),
            channel == null || action.AppliesToChannel(channel, variables, tagTesterFactory),
            action.AppliesToTenantTags(tenantTagTester, variables, tagTesterFactory),
            action.IsFromStepPackage(),
            action.IsProjectRepositoryGitResourceAction(),
            action.IsStepPackageProjectRepositoryGitResourceAction(gitSourceReferencePaths),
            action.IsPackageAction(),
            action.IsDependencyAction(gitSourceReferencePaths),
            action.IsScriptAction(),
            action.IsHelmValuesProjectRepositoryAction(),
            action.MustDownloadPackageOnTarget(),
            action.Container,
            ExecutionActionConditionMapper.Map(action.Condition),
            process.GetTargetRoles(action.Id, variables, tagTesterFactory),
            action.Properties,
            packageReferenceDtos,
            action.WorkerPoolIdOrName,
            gitDependencies,
            helmValuesProjectRepositoryDependencies,
            customProperties);
    }
}
