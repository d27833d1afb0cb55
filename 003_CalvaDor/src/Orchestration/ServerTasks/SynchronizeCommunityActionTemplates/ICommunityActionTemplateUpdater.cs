/*
 * Updates community templates from the latestTemplates array of JSON-model elements; cancellation
 * flows through the token.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates;

public interface ICommunityActionTemplateUpdater
{
    Task UpdateCommunityTemplates(CommunityActionTemplateElement[] latestTemplates, CancellationToken cancellationToken);
}
