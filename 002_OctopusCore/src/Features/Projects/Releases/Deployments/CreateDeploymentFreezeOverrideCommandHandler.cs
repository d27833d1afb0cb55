/*
 * Creates a deployment that goes ahead despite deployment freezes. It unpacks the inner
 * create-deployment command, the freeze ids and the reason from the override command. It passes
 * them to IDeploymentCreator.CreateDeploymentOverridingFreezes with a principal-scoped query
 * executor and returns the deployment as a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Deployments;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class CreateDeploymentFreezeOverrideCommandHandler : IHandleCommand<CreateDeploymentFreezeOverrideCommand, CreateDeploymentFreezeOverrideResponse>
    {
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IDeploymentCreator deploymentCreator;
        readonly IOctopusQueryExecutor queryExecutor;

        public CreateDeploymentFreezeOverrideCommandHandler(IOctopusPrincipalInternal octopusPrincipal, IDeploymentCreator deploymentCreator, IOctopusQueryExecutor queryExecutor)
        {
            this.octopusPrincipal = octopusPrincipal;
            this.deploymentCreator = deploymentCreator;
            this.queryExecutor = queryExecutor;
        }

        public async Task<CreateDeploymentFreezeOverrideResponse> Handle(CreateDeploymentFreezeOverrideCommand command, CancellationToken cancellationToken)
        {
            // The principal scoping is the same as in the plain create-deployment handler; only
            // the freeze ids and reason are added. This handler does not check them itself, so any
            // rule about which freezes may be overridden lives in the creator.
            var deployment = await deploymentCreator.CreateDeploymentOverridingFreezes(command.CreateDeploymentCommand, command.FreezeIds, command.Reason, queryExecutor.As(octopusPrincipal), cancellationToken);

            var response = new CreateDeploymentFreezeOverrideResponse(deployment.ToDeploymentResource());

            return response;
        }
    }
}
