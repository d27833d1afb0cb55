/*
 * Turns a create-deployment command into a deployment resource. All creation work is delegated to
 * IDeploymentCreator, which receives a query executor tied to the injected principal. The
 * deployment it returns is mapped with ToDeploymentResource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Deployments;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    internal class CreateDeploymentCommandHandler : IHandleCommand<CreateDeploymentCommand, CreateDeploymentResponse>
    {
        readonly IDeploymentCreator deploymentCreator;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IOctopusPrincipalInternal octopusPrincipal;

        public CreateDeploymentCommandHandler(
            IDeploymentCreator deploymentCreator,
            IOctopusQueryExecutor queryExecutor,
            IOctopusPrincipalInternal octopusPrincipal)
        {
            this.deploymentCreator = deploymentCreator;
            this.queryExecutor = queryExecutor;
            this.octopusPrincipal = octopusPrincipal;
        }

        public async Task<CreateDeploymentResponse> Handle(CreateDeploymentCommand command, CancellationToken cancellationToken)
        {
            // queryExecutor.As(octopusPrincipal) binds the executor to the injected principal, so
            // the work the creator does through it is done as that principal. Any validation
            // happens inside the creator; this handler adds none.
            var deployment = await deploymentCreator.CreateDeployment(command, queryExecutor.As(octopusPrincipal), cancellationToken);

            return new(deployment.ToDeploymentResource());
        }
    }
}
