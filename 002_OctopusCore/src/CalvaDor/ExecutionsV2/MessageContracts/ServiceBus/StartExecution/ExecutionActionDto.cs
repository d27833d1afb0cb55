using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// One action of a step as the executions endpoint receives it. The rules that decide whether the
/// action runs (environment, channel, tenant tags, skipping) were evaluated on the server, so only
/// their results travel. Custom properties are null for action types that load none.
/// </summary>
public record ExecutionActionDto(
    string Id,
    string Name,
    string ActionType,
    string ActionNumber,
    string WorkerPoolVariable,
    string StepPackageVersion,
    string? GitSourcePackageReferenceId,
    string? ProcessTemplateConsumingActionName,
    bool IsDisabled,
    bool IsRequired,
    bool IsSkipped,
    bool AppliesToEnvironment,
    bool AppliesToChannel,
    bool AppliesToTenantTags,
    bool IsFromStepPackage,
    bool IsProjectRepositoryGitResourceAction,
    bool IsStepPackageProjectRepositoryGitResourceAction,
    bool IsPackageAction,
    bool IsDependencyAction,
    bool IsScriptAction,
    bool IsHelmValuesProjectRepositoryAction,
    bool MustDownloadPackageOnTarget,
    DeploymentActionContainer Container,
    ExecutionActionCondition Condition,
    ReferenceCollection TargetRoles,
    PropertiesDictionary Properties,
    IReadOnlyCollection<PackageReferenceDto> Packages,
    WorkerPoolIdOrName WorkerPoolIdOrName,
    IReadOnlyCollection<GitDependencyDto> GitDependencies,
    IReadOnlyCollection<ProjectHelmValuesDependencyDto> ProjectHelmValuesDependencies,
    ExecutionActionCustomPropertiesDto? CustomProperties);
