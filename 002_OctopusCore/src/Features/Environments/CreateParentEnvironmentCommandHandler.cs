/*
 * Handles the create-parent-environment command by copying the command's space id, name, slug,
 * description, guided-failure flag and deprovisioning rule into creator parameters and passing
 * them to ParentEnvironmentCreator. The response carries only the new environment's id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments;

public class CreateParentEnvironmentCommandHandler : IHandleCommand<CreateParentEnvironmentCommand, CreateParentEnvironmentResponse>
{
    readonly ParentEnvironmentCreator parentEnvironmentCreator;

    public CreateParentEnvironmentCommandHandler(ParentEnvironmentCreator parentEnvironmentCreator)
    {
        this.parentEnvironmentCreator = parentEnvironmentCreator;
    }

    public async Task<CreateParentEnvironmentResponse> Handle(CreateParentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The creator returns an environment and a lifecycle; only the environment feeds the
        // response below.
        var (environment, lifecycle) = await parentEnvironmentCreator.Create(new ParentEnvironmentCreatorParameters(command.SpaceId, command.Name)
        {
            Slug = command.Slug,
            Description = command.Description,
            UseGuidedFailure = command.UseGuidedFailure,
            AutomaticDeprovisioningRule = command.AutomaticDeprovisioningRule
        }, cancellationToken);

        return new CreateParentEnvironmentResponse(environment.Id.ToDeploymentEnvironmentId());
    }
}
