/*
 * Builds ActionContainerDetails asynchronously, using only an action-and-target scoped variable
 * snapshot as its input.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers
{
    public interface IActionContainerDetailsService
    {
        Task<ActionContainerDetails> ResolveDetailsFromVariables(IActionAndTargetScopedVariables variablesSnapshot, CancellationToken cancellationToken);
    }
}
