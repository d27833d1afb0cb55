/*
 * Builds the ExecutionStepDto for one deployment step. Each action is mapped through
 * MapFromDeploymentActionToExecutionActionDto with its own git source reference paths and custom
 * properties, and the package requirement, start trigger and condition go through their own
 * mappers. The step number, order and pre-acquisition flag come from the caller, not from the step
 * itself.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Variables;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentStepToExecutionStepDto
{
    public static ExecutionStepDto Map(
        DeploymentStep step, string stepNumber, int stepOrder,
        bool isPreAcquisition,
        DeploymentActionGitSourceReferencePathCollection deploymentActionGitSourceReferencePaths,
        IProcess process, BaseTagTesterFactory tagTesterFactory, ITenantTagTester tenantTagTester,
        string[] skipActions, DeploymentEnvironmentBase environment,
        ReadOnlyVariableCollection variables,
        IDictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto> actionCustomPropertiesDtos,
        Channel? channel = null)
    {
        // Action DTOs keep the order of step.Actions.
        var actionDtos = step.Actions
            .Select(action =>
            {
                // This looks up the reference paths for this action alone and materialises them
                // into a list, so the action mapper receives a collection scoped to the action.
                var gitReferencePathsForAction = deploymentActionGitSourceReferencePaths
                    .GetGitSourceReferencePaths(action.Id.ToDeploymentActionId()).ToList();

                // An action with no entry in the dictionary gets null custom properties instead of
                // a lookup failure.
                var customProperties = actionCustomPropertiesDtos.TryGetValue(action.Id.ToDeploymentActionId(), out var value) ? value : null;

                return MapFromDeploymentActionToExecutionActionDto.Map(action, gitReferencePathsForAction, process,
                    tagTesterFactory, tenantTagTester, skipActions, environment, variables, customProperties, channel);
            })
            .ToList();

        // The step properties are wrapped in a new PropertiesDictionary, and the slug is passed
        // last, after the action list.
        return new ExecutionStepDto(step.Id,
            step.Name,
            stepNumber,
            stepOrder,
            isPreAcquisition,
            ExecutionStepPackageRequirementMapper.Map(step.PackageRequirement),
            ExecutionStepStartTriggerMapper.Map(step.StartTrigger),
            ExecutionStepConditionMapper.Map(step.Condition),
            new PropertiesDictionary(step.Properties),
            actionDtos,
            step.Slug);
    }
}
