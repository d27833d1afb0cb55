/*
 * Produces an ExecutionProcess from a process in two hops. The process and its filter inputs (git
 * source paths, tag testers, skipped actions, environment, variables, custom action properties and
 * an optional channel) go to the DTO mapper first. The DTO that comes back is then mapped to the
 * model, so the result holds only what the DTO carries.
 */
using Octopus.Core.Model.Tenants;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.ExecutionsV2.Model.Process;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromIProcessToExecutionProcess
{
    public static ExecutionProcess Map(
        IProcess process,
        DeploymentActionGitSourceReferencePathCollection deploymentActionGitSourceReferencePaths,
        BaseTagTesterFactory tagTesterFactory,
        ITenantTagTester tenantTagTester,
        string[] skipActions,
        DeploymentEnvironmentBase environment,
        VariableCollection variables,
        IDictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto> actionCustomPropertiesDtos,
        Channel? channel = null)
    {
        // The variables are wrapped in a ReadOnlyVariableCollection before they are handed to the
        // DTO mapper. Channel stays null when the caller omits it.
        return MapFromExecutionDtoArgumentsToExecutionProcess.Map(MapFromIProcessToExecutionProcessDto.Map(process,
            deploymentActionGitSourceReferencePaths, tagTesterFactory, tenantTagTester, skipActions, environment,
            new ReadOnlyVariableCollection(variables), actionCustomPropertiesDtos, channel));
    }
}
