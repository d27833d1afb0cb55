/*
 * Builds the executions process DTO from a core process. Each resolved step is mapped together
 * with its resolved step number and an order that puts pre-acquisition steps first and
 * post-acquisition steps after them. The per-step mapping is delegated to the step mapper, which
 * receives all the filtering inputs unchanged. A step found in neither acquisition list makes the
 * whole mapping throw.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Variables;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromIProcessToExecutionProcessDto
{
    public static ExecutionProcessDto Map(
        IProcess process,
        DeploymentActionGitSourceReferencePathCollection deploymentActionGitSourceReferencePaths,
        BaseTagTesterFactory tagTesterFactory,
        ITenantTagTester tenantTagTester,
        string[] skipActions,
        DeploymentEnvironmentBase environment,
        ReadOnlyVariableCollection variables,
        IDictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto?> customPropertiesDtos,
        Channel? channel = null)
    {
        // Both acquisition lists are resolved once here and reused for every step's order lookup.
        var preAcquisitionSteps = process.GetResolvedPreAcquisitionSteps(deploymentActionGitSourceReferencePaths);
        var postAcquisitionSteps = process.GetResolvedPostAcquisitionSteps(deploymentActionGitSourceReferencePaths);

        var steps = process.GetResolvedSteps()
            .Select(step =>
            {
                var resolvedStepNumber = process.GetResolvedStepNumber(step.Id);
                var (order, isFromStepPackage) = GetAdditionalStepDetails(step.Id, preAcquisitionSteps,
                    postAcquisitionSteps);

                return MapFromDeploymentStepToExecutionStepDto.Map(
                    step,
                    resolvedStepNumber,
                    order,
                    isFromStepPackage,
                    deploymentActionGitSourceReferencePaths,
                    process,
                    tagTesterFactory,
                    tenantTagTester,
                    skipActions,
                    environment,
                    variables,
                    customPropertiesDtos,
                    channel);
            })
            .ToList();

        // The steps were already materialized with ToList, so the mapping and any not-found
        // exception happen inside this call rather than on later enumeration.
        return new ExecutionProcessDto(
            process.OwnerId,
            steps);
    }

    /// <summary>
    /// The order is the step's index in the pre-acquisition list. Otherwise it is the
    /// pre-acquisition count plus the step's index in the post-acquisition list. Example: with 3
    /// pre steps, the post step at index 1 gets order 4 and false.
    /// </summary>
    private static (int Order, bool IsFromStepPackage) GetAdditionalStepDetails(string stepId,
        IReadOnlyList<DeploymentStep> preAcquisitionSteps, IReadOnlyList<DeploymentStep> postAcquisitionSteps)
    {
        var preAcquisitionOrder = GetStepOrder(stepId, preAcquisitionSteps);

        if (preAcquisitionOrder != int.MinValue)
        {
            return (preAcquisitionOrder, true);
        }

        var postAcquisitionOrder = GetStepOrder(stepId, postAcquisitionSteps);

        if (postAcquisitionOrder == int.MinValue)
        {
            throw new InvalidOperationException("Step not found in pre or post acquisition steps");
        }

        return (preAcquisitionSteps.Count + postAcquisitionOrder, false);
    }

    /// <summary>
    /// A linear search that returns the first matching index. It returns int.MinValue for not
    /// found, which cannot clash with a real index because real indexes are zero or more.
    /// </summary>
    private static int GetStepOrder(string stepId, IReadOnlyList<DeploymentStep> steps)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            if (step.Id == stepId)
            {
                return i;
            }
        }

        return int.MinValue;
    }
}
