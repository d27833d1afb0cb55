/*
 * Asynchronously produces the action handler for target discovery, created for the deployment
 * target type provider that is passed in.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface ITargetDiscoveryActionHandlerFactory
    {
        Task<IActionHandler> Create(IDeploymentTargetTypeProvider deploymentTargetTypeProvider, CancellationToken cancellationToken);
    }
}
