/*
 * Adds a store lookup that returns the newest execution recorded for one trigger. It filters by
 * trigger id, sorts by execution time with the newest first and takes the first match, giving the
 * default when the trigger has no executions.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.ProjectTriggers;

namespace Octopus.Core.Features.ProjectTriggers.Bff;

public static class ProjectTriggerExecutionExtensionMethods
{
    public static async Task<ProjectTriggerExecution> TryGetLatestByProjectTriggerId(
        this IReadOnlyDocumentStore<ProjectTriggerExecution, string> documentStore, ProjectTriggerId projectTriggerId,
        CancellationToken cancellationToken)
    {
        return await documentStore.Query()
            .Where(f => f.ProjectTriggerId == projectTriggerId)
            .OrderByDescending(x => x.ExecutedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
