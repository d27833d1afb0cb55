/*
 * Overrides deletion of deployment variable sets so that this contributor yields no event builders
 * for it.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Model.Events.Contributors;

public class DeploymentVariableSetContributor : DefaultEventContributor<DeploymentVariables, VariableSetIdentifier>
{
    public override async IAsyncEnumerable<EventBuilder> Deleted(DeploymentVariables document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Awaiting a completed task keeps this a valid async iterator without real asynchronous
        // work.
        await Task.CompletedTask;
        yield break;
    }
}
