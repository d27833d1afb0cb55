using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// Asks the core endpoint to create a child deployment for a deploy release step of the parent
/// server task. The answer is one IChildDeploymentCreationOutcomeServiceBusEvent carrying the same
/// external id.
/// </summary>
public class CreateChildDeploymentCommand : ICommand
{
    public CreateChildDeploymentCommand(ExternalServerTaskId externalId, SpaceId spaceId, ServerTaskId parentServerTaskId, DeployReleaseVariablesDto variables, DeploymentPropagatedParametersDto propagatedParameters)
    {
        ExternalId = externalId;
        SpaceId = spaceId;
        ParentServerTaskId = parentServerTaskId;
        Variables = variables;
        PropagatedParameters = propagatedParameters;
    }

    public ExternalServerTaskId ExternalId { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    public DeployReleaseVariablesDto Variables { get; }
    public DeploymentPropagatedParametersDto PropagatedParameters { get; }
}
