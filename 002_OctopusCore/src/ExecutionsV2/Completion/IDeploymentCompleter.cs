/*
 * Finishes a deployment execution. RaiseEvents takes the completion timestamp, the execution, a
 * failure flag, the variable collection and the server task correlation id. Cleanup takes only the
 * deployment id.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.ExecutionsV2.Completion
{
    public interface IDeploymentCompleter
    {
        Task RaiseEvents(
            Instant timestamp,
            Deployment execution,
            bool failureEncountered,
            VariableCollection variableCollection,
            CorrelationId serverTaskCorrelationId,
            CancellationToken cancellationToken);

        Task Cleanup(DeploymentId executionId, CancellationToken cancellationToken);
    }
}
